/*
 * Turns one bootloader image and each application image into a merged Intel HEX file. BatchRunner
 * finds the images under BOOT and APP below a root folder, and ImageBuilder.Read parses each one
 * into a contiguous FirmwareImage. ImageBuilder.Feature derives the 256-byte checksum block at
 * 0xFF00, and ImageBuilder.Merge renders boot, app and block as HEX text, which is saved
 * atomically to OUTPUT. Errors collect in a BatchSummary and are written to OUTPUT/ERR.txt. Main
 * chooses between command-line batch mode, which reports the summary as an exit code, and a window
 * that runs the same batch on a background worker and streams log lines into a text box.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace Md203FirmwareTool
{
    internal static class Program
    {
        [STAThread]
        private static int Main(string[] args)
        {
            // BaseDirectory is the executable's folder, so BOOT, APP and OUTPUT are found beside
            // it whatever the current working directory is.
            string root = AppDomain.CurrentDomain.BaseDirectory;
            if (args.Length > 0 && string.Equals(args[0], "/self-test", StringComparison.OrdinalIgnoreCase))
            {
                // The second argument, when present, is passed as the path; otherwise a fixed file
                // name in the temp folder is used.
                return SelfTests.Run(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "md203_packager_selftest.txt"));
            }
            if (args.Length > 0 && string.Equals(args[0], "/batch", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    // An optional second argument replaces the executable folder as root. It is
                    // made absolute, so a relative path resolves against the current directory.
                    string directory = args.Length > 1 ? Path.GetFullPath(args[1]) : root;
                    // A null log means nothing is printed; the outcome shows only through the exit
                    // code and OUTPUT/ERR.txt.
                    BatchSummary summary = BatchRunner.Run(directory, null);
                    return summary.HasErrors ? 1 : 0;
                }
                catch
                {
                    return 2;
                }
            }

            // Visual styles and text rendering must be set before the first window is created;
            // Application.Run blocks until MainWindow closes.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new MainWindow(root));
            return 0;
        }
    }

    /// <summary>
    /// A parsed image held as one contiguous byte array beginning at address Start. HoleCount is
    /// the number of bytes inside that span that no HEX record supplied, which are left as zero.
    /// </summary>
    internal sealed class FirmwareImage
    {
        internal int Start;
        internal byte[] Data;
        internal int HoleCount;
    }

    /// <summary>
    /// A block of bytes bound for a 32-bit address; Hex writes segments in the order they are
    /// given.
    /// </summary>
    internal sealed class HexSegment
    {
        internal HexSegment(int address, byte[] data)
        {
            Address = address;
            Data = data;
        }

        internal int Address;
        internal byte[] Data;
    }

    /// <summary>
    /// Parses images, builds the feature block and renders Intel HEX. All methods are static, and
    /// the only shared state is the read-only CRC table.
    /// </summary>
    internal static class ImageBuilder
    {
        /// <summary>
        /// The application must lie in [0x2800, 0xFF00). FeatureStart equals AppLimit, so the
        /// 256-byte feature block fills 0xFF00 to 0xFFFF directly after the app region.
        /// </summary>
        internal const int AppStart = 0x2800;
        internal const int AppLimit = 0xFF00;
        internal const int FeatureStart = 0xFF00;
        internal const int FeatureSize = 0x100;
        /// <summary>
        /// Each CRC covers 512 app bytes. 120 CRCs of two bytes each fill feature offsets 3 to 242,
        /// which leaves 244 to 255 for the header fields that Feature writes.
        /// </summary>
        internal const int CrcBlockSize = 0x200;
        internal const int MaxCrcCount = 120;
        /// <summary>
        /// Feature rejects an app whose data does not reach Start + AppEntryOffset.
        /// </summary>
        internal const int AppEntryOffset = 0x010C;
        private const byte ReadyFlag = 0x66;

        /// <summary>
        /// Builds the 256-entry table for a reflected CRC-16 with polynomial 0xA001 (0x8005
        /// bit-reversed). Each entry is its index shifted right eight times, XORing the polynomial
        /// whenever a 1 bit falls out.
        /// </summary>
        private static ushort[] CreateCrcTable()
        {
            ushort[] table = new ushort[256];
            for (int i = 0; i < table.Length; i++)
            {
                int value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = ((value & 1) != 0) ? ((value >> 1) ^ 0xA001) : (value >> 1);
                }
                table[i] = unchecked((ushort)value);
            }
            return table;
        }
        /// <summary>
        /// Built once when ImageBuilder is first used and only read afterwards.
        /// </summary>
        private static readonly ushort[] CrcTable = CreateCrcTable();

        /// <summary>
        /// Table-driven CRC-16 starting from 0xFFFF with no final XOR, taking each byte low bit
        /// first, which is the CRC-16/MODBUS variant. The caller must keep offset + length within
        /// data, or indexing throws.
        /// </summary>
        internal static ushort Crc16(byte[] data, int offset, int length)
        {
            int crc = 0xFFFF;
            for (int i = offset; i < offset + length; i++)
            {
                crc = (crc >> 8) ^ CrcTable[(crc ^ data[i]) & 0xFF];
            }
            return unchecked((ushort)crc);
        }

        /// <summary>
        /// Returns the image as a contiguous array. A .bin file is placed at start unchanged. A
        /// .hex or .ihex file is parsed record by record into an address-to-byte map, and every
        /// data byte must fall in [start, limit). The array runs from start, or from the lowest HEX
        /// address when detectHexStart is set, up to the highest address seen. Every failure is an
        /// InvalidDataException, and HEX errors carry the 1-based line number.
        /// </summary>
        internal static FirmwareImage Read(string path, int start, int limit, bool detectHexStart = false)
        {
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".bin", StringComparison.OrdinalIgnoreCase))
            {
                byte[] binary = File.ReadAllBytes(path);
                // limit - start is the size of the allowed region; for an app that is 0xFF00 -
                // 0x2800 = 55040 bytes.
                if (binary.Length == 0 || binary.Length > limit - start)
                {
                    throw new InvalidDataException("BIN长度为空或超出允许区域。");
                }
                return new FirmwareImage { Start = start, Data = binary, HoleCount = 0 };
            }
            if (!string.Equals(extension, ".hex", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(extension, ".ihex", StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("仅支持HEX、IHEX或BIN固件；IHEX与HEX均按Intel HEX解析。");
            }

            // Keyed by absolute address, so records may arrive in any order and may repeat; gaps
            // show up later as missing keys.
            Dictionary<int, byte> bytes = new Dictionary<int, byte>();
            long upperAddress = 0;
            bool ended = false;
            int lineNumber = 0;
            int lastEnd = start - 1;
            // Lowest data address seen, used as the image start when detectHexStart is true.
            int firstHexAddress = int.MaxValue;
            string[] lines = File.ReadAllLines(path, Encoding.ASCII);
            for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
            {
                // Counted before blank lines are skipped, so reported numbers match the file's
                // physical lines.
                lineNumber++;
                string line = lines[lineIndex].Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                try
                {
                    // A non-blank line after the EOF record is an error, not ignored.
                    if (ended)
                    {
                        throw new InvalidDataException("EOF之后仍有记录。");
                    }
                    // A record is ':' followed by an even number of hex digits, at least 10 of
                    // them: count, two address bytes, type and checksum.
                    if (line[0] != ':' || line.Length < 11 || (line.Length - 1) % 2 != 0)
                    {
                        throw new InvalidDataException("HEX记录格式错误。");
                    }
                    int length = int.Parse(line.Substring(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                    // For example, a count of 0x10 needs 11 + 32 = 43 characters.
                    if (line.Length != 11 + length * 2)
                    {
                        throw new InvalidDataException("HEX记录长度不匹配。");
                    }
                    // record holds count, address high, address low, type, the data bytes and the
                    // checksum, so data byte i sits at record[i + 4].
                    byte[] record = new byte[length + 5];
                    int sum = 0;
                    for (int i = 0; i < record.Length; i++)
                    {
                        // byte.Parse throws FormatException on a non-hex digit; the catch below
                        // turns it into an InvalidDataException that names the line.
                        record[i] = byte.Parse(line.Substring(1 + i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                        sum += record[i];
                    }
                    // The checksum byte makes all record bytes sum to zero modulo 256. For
                    // :0100000041BE, 01+00+00+00+41+BE = 0x100.
                    if ((sum & 0xFF) != 0)
                    {
                        throw new InvalidDataException("HEX记录校验和错误。");
                    }
                    int offset = (record[1] << 8) | record[2];
                    byte type = record[3];
                    switch (type)
                    {
                        case 0:
                            // A data record may not run past offset 0xFFFF, because the 16-bit
                            // offset does not carry into the upper address.
                            if (offset + length > 0x10000)
                            {
                                throw new InvalidDataException("数据记录跨越64KB地址窗口。");
                            }
                            for (int i = 0; i < length; i++)
                            {
                                // upperAddress comes from the last type 2 or 4 record. For
                                // example, a linear upper word of 0x0001 with offset 0x0010 gives
                                // 0x00010010.
                                long fullAddress = upperAddress + offset + i;
                                // The range check comes before the cast to int, so only addresses
                                // below limit ever become keys.
                                if (fullAddress < start || fullAddress >= limit)
                                {
                                    throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                                        "地址0x{0:X8}超出允许区域[0x{1:X},0x{2:X})。",
                                        fullAddress, start, limit));
                                }
                                int key = unchecked((int)fullAddress);
                                byte old;
                                // The same address may be written twice only with the same value;
                                // a different value aborts the file.
                                if (bytes.TryGetValue(key, out old) && old != record[i + 4])
                                {
                                    throw new InvalidDataException("重叠地址的数据冲突。");
                                }
                                bytes[key] = record[i + 4];
                                if (key > lastEnd)
                                {
                                    lastEnd = key;
                                }
                                if (key < firstHexAddress)
                                {
                                    firstHexAddress = key;
                                }
                            }
                            break;
                        case 1:
                            if (length != 0 || offset != 0)
                            {
                                throw new InvalidDataException("EOF记录错误。");
                            }
                            ended = true;
                            break;
                        case 2:
                        case 4:
                            if (length != 2 || offset != 0)
                            {
                                throw new InvalidDataException("扩展地址记录错误。");
                            }
                            // Type 2 gives a segment base (value × 16) and type 4 a linear upper
                            // word (value × 65536); either one replaces the previous base.
                            upperAddress = (((long)record[4] << 8) | record[5]) * (type == 2 ? 16L : 65536L);
                            break;
                        // Start-address records are checked for shape, but their value is not
                        // used.
                        case 3:
                        case 5:
                            if (length != 4 || offset != 0)
                            {
                                throw new InvalidDataException("执行地址记录错误。");
                            }
                            break;
                        default:
                            throw new InvalidDataException("不支持的HEX记录类型：" + type);
                    }
                }
                catch (Exception ex)
                {
                    // Wraps every per-line error, parse failures included, so the message names
                    // the line; the original exception is kept as the inner exception.
                    throw new InvalidDataException("第" + lineNumber + "行：" + ex.Message, ex);
                }
            }
            // A file with no EOF record is rejected, and so is one whose records carry no data.
            if (!ended || bytes.Count == 0)
            {
                throw new InvalidDataException("缺少EOF或没有固件数据。");
            }
            // For apps the image begins at the lowest address any record wrote, so a HEX app may
            // start above 0x2800, and the byte at start is then present by construction.
            if (detectHexStart)
            {
                start = firstHexAddress;
            }
            // With a fixed start, such as 0 for the boot image, a HEX file must supply the byte at
            // that exact address.
            if (!bytes.ContainsKey(start))
            {
                throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                    "缺少起始入口0x{0:X8}的数据。", start));
            }
            // Unwritten addresses between start and lastEnd stay zero. For example, bytes at
            // 0x2800–0x280F and 0x2820–0x282F give a 0x30-byte image with 16 holes.
            byte[] image = new byte[lastEnd + 1 - start];
            foreach (KeyValuePair<int, byte> item in bytes)
            {
                image[item.Key - start] = item.Value;
            }
            return new FirmwareImage { Start = start, Data = image, HoleCount = image.Length - bytes.Count };
        }

        /// <summary>
        /// Builds the 256-byte block stored at 0xFF00, with all fields little-endian. It holds a
        /// CRC-16 of each 512-byte app slice from offset 3, the block size at 244, the CRC byte
        /// count at 246, the app start at 248 and the exclusive app end at 252. A marker goes at
        /// byte 2, and a CRC-16 of the whole block goes last at offset 0.
        /// </summary>
        internal static byte[] Feature(FirmwareImage app)
        {
            // Requires Start + Length < 0xFF00, so the last app byte is at most 0xFEFE. With start
            // 0x2800, at most 0xD6FF bytes are allowed.
            if (app.Start < AppStart || app.Start >= FeatureStart || app.Data.Length == 0 ||
                app.Data.Length >= FeatureStart - app.Start)
            {
                throw new InvalidDataException("APP起点必须>=0x2800，结束边界必须<0xFF00；现有Boot使用严格小于，最后数据不能落在0xFEFF。");
            }
            // The app must extend past Start + 0x10C, although the byte there can still be a
            // zero-filled hole.
            if (app.Data.Length <= AppEntryOffset)
            {
                throw new InvalidDataException(string.Format(CultureInfo.InvariantCulture,
                    "APP没有覆盖实际跳转入口0x{0:X8}（APP起点+0x010C）。", app.Start + AppEntryOffset));
            }
            // Rounds up: 4660 bytes give (4660 + 511) / 512 = 10 CRCs, the last one over 52 bytes.
            int crcCount = (app.Data.Length + CrcBlockSize - 1) / CrcBlockSize;
            if (crcCount > MaxCrcCount)
            {
                throw new InvalidDataException("CRC数量超过Boot特征区容量。");
            }
            byte[] feature = new byte[FeatureSize];
            feature[2] = ReadyFlag;
            for (int i = 0; i < crcCount; i++)
            {
                int offset = i * CrcBlockSize;
                // Math.Min shortens only the final slice; that slice is not padded to 512 bytes.
                Set16(feature, 3 + i * 2, Crc16(app.Data, offset, Math.Min(CrcBlockSize, app.Data.Length - offset)));
            }
            Set16(feature, 244, CrcBlockSize);
            // Stored as a byte count, so 10 CRCs are recorded as 20.
            Set16(feature, 246, crcCount * 2);
            Set32(feature, 248, app.Start);
            Set32(feature, 252, app.Start + app.Data.Length);
            // Computed last, over all 256 bytes while bytes 0 and 1 are still zero. The stored
            // value therefore equals the CRC of the block with its first two bytes zeroed.
            Set16(feature, 0, Crc16(feature, 0, feature.Length));
            return feature;
        }

        /// <summary>
        /// Little-endian 16-bit store, low byte first.
        /// </summary>
        private static void Set16(byte[] bytes, int offset, int value)
        {
            bytes[offset] = unchecked((byte)value);
            bytes[offset + 1] = unchecked((byte)(value >> 8));
        }

        /// <summary>
        /// Little-endian 32-bit store, low byte first.
        /// </summary>
        private static void Set32(byte[] bytes, int offset, int value)
        {
            for (int i = 0; i < 4; i++)
            {
                bytes[offset + i] = unchecked((byte)(value >> (i * 8)));
            }
        }

        /// <summary>
        /// Writes boot, app and feature block in that order. Segments are not sorted or checked for
        /// overlap here; this relies on Read and Feature having kept them in separate ranges.
        /// </summary>
        internal static string Merge(FirmwareImage boot, FirmwareImage app, byte[] feature)
        {
            return Hex(new HexSegment(boot.Start, boot.Data),
                       new HexSegment(app.Start, app.Data),
                       new HexSegment(FeatureStart, feature));
        }

        /// <summary>
        /// Renders segments as Intel HEX text. It writes data records of at most 16 bytes, a type
        /// 04 record whenever the upper 16 address bits change, and a final EOF record.
        /// </summary>
        internal static string Hex(params HexSegment[] segments)
        {
            StringBuilder text = new StringBuilder();
            // -1 never equals a real upper word, so the first segment always opens with a type 04
            // record, even when its upper word is 0.
            int currentUpper = -1;
            foreach (HexSegment segment in segments)
            {
                int offset = 0;
                while (offset < segment.Data.Length)
                {
                    int address = segment.Address + offset;
                    int upper = address >> 16;
                    if (upper != currentUpper)
                    {
                        AppendRecord(text, 0, 4, new[] { unchecked((byte)(upper >> 8)), unchecked((byte)upper) }, 0, 2);
                        currentUpper = upper;
                    }
                    // A record never crosses a 64 KB boundary: at address 0x1FFF8 only 8 bytes fit
                    // before the next type 04 record.
                    int count = Math.Min(16, Math.Min(segment.Data.Length - offset, 65536 - (address & 0xFFFF)));
                    // Only the low 16 bits go into the data record; the upper bits travel in the
                    // preceding type 04 record.
                    AppendRecord(text, address & 0xFFFF, 0, segment.Data, offset, count);
                    offset += count;
                }
            }
            // The EOF record is constant, checksum FF included.
            text.AppendLine(":00000001FF");
            return text.ToString();
        }

        /// <summary>
        /// Appends one record line. The checksum is the two's complement of the byte sum, so the
        /// record's bytes sum to zero, which is what Read checks.
        /// </summary>
        private static void AppendRecord(StringBuilder text, int address, int type, byte[] bytes, int offset, int count)
        {
            text.Append(':').Append(count.ToString("X2")).Append(address.ToString("X4")).Append(type.ToString("X2"));
            // Only two address bytes are counted, so address must lie between 0 and 0xFFFF.
            int sum = count + (address >> 8) + (address & 0xFF) + type;
            for (int i = 0; i < count; i++)
            {
                byte value = bytes[offset + i];
                text.Append(value.ToString("X2"));
                sum += value;
            }
            text.Append(((-sum) & 0xFF).ToString("X2")).AppendLine();
        }
    }

    /// <summary>
    /// Counts for one batch run. HasErrors also covers messages not tied to any app, such as an
    /// empty APP folder.
    /// </summary>
    internal sealed class BatchSummary
    {
        internal int Total;
        internal int Success;
        internal int Failed;
        internal readonly List<string> Errors = new List<string>();
        internal bool HasErrors { get { return Errors.Count != 0; } }
    }

    internal static class BatchRunner
    {
        /// <summary>
        /// Entry point for both the window and the command line. Any exception escaping RunCore is
        /// appended to Errors and written to ERR.txt. Only if that write also fails does an
        /// IOException reach the caller, carrying the original as its inner exception.
        /// </summary>
        internal static BatchSummary Run(string root, Action<string> log)
        {
            root = Path.GetFullPath(root);
            BatchSummary result = new BatchSummary();
            try
            {
                return RunCore(root, log, result);
            }
            catch (Exception ex)
            {
                string message = "全局处理异常：" + ex.Message + "。未处理的APP旧输出保持不变。";
                result.Errors.Add(message);
                Emit(log, message);
                try
                {
                    string output = Path.Combine(root, "OUTPUT");
                    Directory.CreateDirectory(output);
                    SaveErrors(output, result);
                }
                catch (Exception errorException)
                {
                    throw new IOException(message + " 无法写入OUTPUT/ERR.txt：" + errorException.Message, ex);
                }
                // Counts that RunCore had already set before the failure are returned as they are.
                return result;
            }
        }

        /// <summary>
        /// Creates the folders if missing, requires exactly one boot image, then builds each app
        /// independently so one bad app does not stop the others. Outputs are written only for apps
        /// that succeed, and ERR.txt is rewritten or removed at the end.
        /// </summary>
        private static BatchSummary RunCore(string root, Action<string> log, BatchSummary result)
        {
            string bootDirectory = Path.Combine(root, "BOOT");
            string appDirectory = Path.Combine(root, "APP");
            string output = Path.Combine(root, "OUTPUT");
            // Creating the folders on every run means a first start leaves an empty layout ready
            // to fill.
            Directory.CreateDirectory(bootDirectory);
            Directory.CreateDirectory(appDirectory);
            Directory.CreateDirectory(output);
            string[] boots = FirmwareFiles(bootDirectory);
            string[] apps = FirmwareFiles(appDirectory);
            result.Total = apps.Length;
            Emit(log, "工具目录：" + root);
            Emit(log, "CRC固定512B；HEX/IHEX按自身起点（最低0x2800），BIN按0x2800；特征0xFF00，输出.ihex。");
            // Zero or several boot images abort the run before any app is touched, and every app
            // counts as failed.
            if (boots.Length != 1)
            {
                result.Failed = apps.Length;
                result.Errors.Add("BOOT目录必须恰好有一个HEX/IHEX/BIN固件，实际找到" + boots.Length + "个。本次未处理APP，原有输出文件全部保留。");
                SaveErrors(output, result);
                Emit(log, result.Errors[0]);
                return result;
            }
            FirmwareImage boot;
            try
            {
                // Start 0 without detection, so a HEX boot must contain a byte at address 0. The
                // boot image must fit in [0, 0x2800), which is where the app region begins.
                boot = ImageBuilder.Read(boots[0], 0, ImageBuilder.AppStart, false);
            }
            catch (Exception ex)
            {
                result.Failed = apps.Length;
                result.Errors.Add("BOOT读取失败：" + Path.GetFileName(boots[0]) + "；" + ex.Message + " 原有输出文件全部保留。");
                SaveErrors(output, result);
                Emit(log, result.Errors[0]);
                return result;
            }
            Emit(log, "BOOT：" + Path.GetFileName(boots[0]));
            // No early return here: the empty loop still leads to SaveErrors, which writes this
            // message.
            if (apps.Length == 0)
            {
                result.Errors.Add("APP目录没有HEX/IHEX/BIN固件。原有输出文件全部保留。");
            }
            // Counted case-insensitively because different files can map to one name; A.hex and
            // A.bin both become FW_A.ihex.
            Dictionary<string, int> outputCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            foreach (string app in apps)
            {
                string outputName = OutputName(app);
                if (!outputCounts.ContainsKey(outputName))
                {
                    outputCounts.Add(outputName, 0);
                }
                outputCounts[outputName] = outputCounts[outputName] + 1;
            }
            foreach (string app in apps)
            {
                string outputName = OutputName(app);
                string outputPath = Path.Combine(output, outputName);
                // Every app in a collision is skipped, and any existing output with that name is
                // left in place.
                if (outputCounts[outputName] > 1)
                {
                    result.Failed++;
                    string message = "APP命名冲突：" + Path.GetFileName(app) + " -> " + outputName + "。无法唯一对应，未生成、未覆盖、未删除同名旧输出。";
                    result.Errors.Add(message);
                    Emit(log, message);
                    continue;
                }
                try
                {
                    FirmwareImage image = ImageBuilder.Read(app, ImageBuilder.AppStart, ImageBuilder.AppLimit, true);
                    byte[] feature = ImageBuilder.Feature(image);
                    // The output is the full HEX text as ASCII, and it replaces the old file only
                    // after the whole text has been written.
                    WriteAtomic(outputPath, Encoding.ASCII.GetBytes(ImageBuilder.Merge(boot, image, feature)));
                    result.Success++;
                    // The CRC count is recomputed here as in Feature.
                    Emit(log, "成功：" + Path.GetFileName(app) + " -> " + outputName +
                        "；APP " + image.Data.Length + "B，CRC " + ((image.Data.Length + ImageBuilder.CrcBlockSize - 1) / ImageBuilder.CrcBlockSize) +
                        "组，空洞补00 " + image.HoleCount + "B。");
                }
                catch (Exception ex)
                {
                    result.Failed++;
                    // On failure the same-named old output is removed, so no stale file remains
                    // that looks like a result of this run; how that cleanup went is appended to
                    // the message.
                    string cleanup = "没有同名旧输出，无需清理。";
                    try
                    {
                        if (File.Exists(outputPath))
                        {
                            File.Delete(outputPath);
                            cleanup = "已删除对应旧输出：" + outputName + "。";
                        }
                    }
                    catch (Exception deleteException)
                    {
                        cleanup = "无法删除对应旧输出：" + outputName + "；" + deleteException.Message;
                    }
                    string message = "APP失败：" + Path.GetFileName(app) + "；" + ex.Message + " " + cleanup;
                    result.Errors.Add(message);
                    Emit(log, message);
                }
            }
            // Runs after the loop even when every app failed, so ERR.txt always reflects this run.
            SaveErrors(output, result);
            Emit(log, string.Format(CultureInfo.InvariantCulture,
                "完成：APP共{0}个，成功{1}个，失败{2}个。", result.Total, result.Success, result.Failed));
            if (result.HasErrors)
            {
                Emit(log, "错误详情：" + Path.Combine(output, "ERR.txt"));
            }
            return result;
        }

        /// <summary>
        /// Lists only .hex, .ihex and .bin files directly in the folder, sorted case-insensitively
        /// so processing and error order are repeatable.
        /// </summary>
        private static string[] FirmwareFiles(string directory)
        {
            List<string> files = new List<string>();
            foreach (string file in Directory.GetFiles(directory))
            {
                string extension = Path.GetExtension(file);
                if (string.Equals(extension, ".hex", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".ihex", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(extension, ".bin", StringComparison.OrdinalIgnoreCase))
                {
                    files.Add(file);
                }
            }
            files.Sort(StringComparer.OrdinalIgnoreCase);
            return files.ToArray();
        }

        /// <summary>
        /// The extension is dropped, so names that differ only in extension collide.
        /// </summary>
        private static string OutputName(string file)
        {
            return "FW_" + Path.GetFileNameWithoutExtension(file) + ".ihex";
        }

        private static void Emit(Action<string> log, string text)
        {
            if (log != null) log(text);
        }

        /// <summary>
        /// With no errors, an old ERR.txt is deleted. Otherwise the file is rewritten as UTF-8 with
        /// a byte order mark, holding a header, a timestamp at a fixed +08:00 offset, the counts
        /// and one line per error.
        /// </summary>
        private static void SaveErrors(string output, BatchSummary result)
        {
            string path = Path.Combine(output, "ERR.txt");
            if (!result.HasErrors)
            {
                if (File.Exists(path)) File.Delete(path);
                return;
            }
            StringBuilder text = new StringBuilder();
            text.AppendLine("MD203固件批量生成错误");
            text.AppendLine("时间：" + DateTimeOffset.UtcNow.ToOffset(TimeSpan.FromHours(8)).ToString("yyyy-MM-dd HH:mm:ss zzz", CultureInfo.InvariantCulture));
            text.AppendLine(string.Format(CultureInfo.InvariantCulture, "APP共{0}个，成功{1}个，失败{2}个。", result.Total, result.Success, result.Failed));
            text.AppendLine();
            foreach (string error in result.Errors)
            {
                text.AppendLine(error);
            }
            // GetBytes does not emit the byte order mark, so GetPreambleAndBytes prepends it.
            WriteAtomic(path, new UTF8Encoding(true).GetPreambleAndBytes(text.ToString()));
        }

        /// <summary>
        /// Writes to a uniquely named temporary file, then swaps it in with File.Replace, or with
        /// File.Move if the target is absent, so the target never holds a partly written file. The
        /// finally block deletes the temporary file only when an error left it behind; after a
        /// successful replace or move it no longer exists.
        /// </summary>
        private static void WriteAtomic(string target, byte[] bytes)
        {
            // Kept in the target's folder so Replace and Move stay on one volume; the GUID keeps
            // concurrent or leftover temporary names from clashing.
            string temporary = Path.Combine(Path.GetDirectoryName(target), "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                File.WriteAllBytes(temporary, bytes);
                if (File.Exists(target))
                {
                    File.Replace(temporary, target, null);
                }
                else
                {
                    File.Move(temporary, target);
                }
            }
            finally
            {
                if (File.Exists(temporary)) File.Delete(temporary);
            }
        }

        /// <summary>
        /// Concatenates the encoding's preamble, which may be empty, with the encoded text.
        /// </summary>
        private static byte[] GetPreambleAndBytes(this Encoding encoding, string value)
        {
            byte[] preamble = encoding.GetPreamble();
            byte[] bytes = encoding.GetBytes(value);
            byte[] result = new byte[preamble.Length + bytes.Length];
            Buffer.BlockCopy(preamble, 0, result, 0, preamble.Length);
            Buffer.BlockCopy(bytes, 0, result, preamble.Length, bytes.Length);
            return result;
        }
    }

    /// <summary>
    /// Starts the batch as soon as the window is shown, runs it on a BackgroundWorker and streams
    /// log lines into a read-only text box. The window cannot be closed until the worker finishes.
    /// </summary>
    internal sealed class MainWindow : Form
    {
        private readonly string root;
        private readonly TextBox messages;
        private readonly Label status;
        private readonly ProgressBar progress;
        private readonly Button closeButton;
        /// <summary>
        /// Runs BatchRunner.Run off the UI thread; its result or exception comes back in
        /// RunWorkerCompleted on the UI thread.
        /// </summary>
        private readonly System.ComponentModel.BackgroundWorker worker;

        internal MainWindow(string directory)
        {
            root = directory;
            Text = "MD203 固件批量生成工具";
            ClientSize = new System.Drawing.Size(820, 480);
            MinimumSize = new System.Drawing.Size(650, 360);
            StartPosition = FormStartPosition.CenterScreen;
            Font = new System.Drawing.Font("Microsoft YaHei UI", 9F);

            Label intro = new Label();
            intro.Text = "自动读取 EXE 旁的 BOOT、APP，输出到 OUTPUT；双击即开始，无需选择文件。";
            intro.Dock = DockStyle.Top;
            intro.Height = 36;
            intro.Padding = new Padding(10, 8, 0, 0);

            status = new Label();
            status.Text = "准备生成……";
            status.Dock = DockStyle.Top;
            status.Height = 30;
            status.Padding = new Padding(10, 4, 0, 0);

            messages = new TextBox();
            messages.Multiline = true;
            messages.ReadOnly = true;
            messages.ScrollBars = ScrollBars.Both;
            messages.WordWrap = false;
            messages.Dock = DockStyle.Fill;
            messages.BackColor = System.Drawing.Color.White;

            Panel bottom = new Panel();
            bottom.Dock = DockStyle.Bottom;
            bottom.Height = 48;
            // The panel takes the form's width before its anchored controls are placed, so
            // docking does not stretch them past the right edge.
            bottom.Width = ClientSize.Width;
            progress = new ProgressBar();
            progress.Left = 10;
            progress.Top = 15;
            progress.Width = 650;
            progress.Height = 18;
            progress.Style = ProgressBarStyle.Marquee;
            progress.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            closeButton = new Button();
            closeButton.Text = "关闭";
            closeButton.Left = 710;
            closeButton.Top = 10;
            closeButton.Width = 95;
            closeButton.Height = 28;
            closeButton.Enabled = false;
            closeButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            closeButton.Click += delegate { Close(); };
            bottom.Controls.Add(progress);
            bottom.Controls.Add(closeButton);

            // Docking is laid out from the last-added control backwards, so bottom, intro and
            // status claim their edges first, and messages, added first, fills what remains.
            Controls.Add(messages);
            Controls.Add(status);
            Controls.Add(intro);
            Controls.Add(bottom);

            worker = new System.ComponentModel.BackgroundWorker();
            worker.DoWork += delegate(object sender, System.ComponentModel.DoWorkEventArgs e)
            {
                // Append is called from the worker thread here and marshals itself to the UI
                // thread.
                e.Result = BatchRunner.Run(root, Append);
            };
            worker.RunWorkerCompleted += delegate(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
            {
                progress.Style = ProgressBarStyle.Continuous;
                progress.Value = 100;
                closeButton.Enabled = true;
                // e.Result must not be read when e.Error is set, because reading it rethrows; this
                // branch shows the IOException from BatchRunner.Run.
                if (e.Error != null)
                {
                    status.Text = "生成失败：" + e.Error.Message;
                    Append(status.Text);
                    return;
                }
                BatchSummary summary = (BatchSummary)e.Result;
                status.Text = string.Format(CultureInfo.InvariantCulture,
                    "完成：成功{0}个，失败{1}个。{2}",
                    summary.Success, summary.Failed,
                    summary.HasErrors ? "请查看OUTPUT中的ERR.txt。" : "输出已保存到OUTPUT。");
            };
            // Starting on Shown rather than in the constructor lets the window appear before the
            // work begins.
            Shown += delegate { worker.RunWorkerAsync(); };
            // Closing, including from the title bar, is refused while the worker is busy.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (worker.IsBusy) e.Cancel = true; };
        }

        /// <summary>
        /// Callable from any thread. Off the UI thread it queues itself with BeginInvoke and
        /// returns without waiting, so log lines keep their order without blocking the worker.
        /// </summary>
        private void Append(string line)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string>(Append), line);
                return;
            }
            messages.AppendText(line + Environment.NewLine);
        }
    }
}
