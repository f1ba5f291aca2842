/*
 * Runs an end-to-end check of the firmware merger's image builder and batch runner, writing a text
 * report and returning 0 on success or 1 on the first failed expectation. Each stage builds its
 * inputs in code, sends them through ImageBuilder (CRC, feature block, Intel HEX writing and
 * reading) or BatchRunner (folder-based merging), and asserts on the results. Stages share one
 * fresh temporary directory. The batch stages reuse and change the same BOOT, APP and OUTPUT
 * folders, so each expects the files left by the stage before it.
 */
using System;
using System.IO;
using System.Text;

namespace Md203FirmwareTool
{
    /// <summary>
    /// Holds the test entry point and its helpers; nothing here keeps state between calls.
    /// </summary>
    static class SelfTests
    {
        /// <summary>
        /// Turns a false expectation into an exception carrying the description, so the first
        /// failure skips all later stages and lands in Run's catch block.
        /// </summary>
        static void Check(bool condition, string description)
        {
            if (!condition) throw new Exception(description);
        }

        /// <summary>
        /// Independent bitwise CRC-16 with initial value 0xFFFF, reflected polynomial 0xA001 and no
        /// final XOR, used to cross-check ImageBuilder's results; a count of zero returns 0xFFFF.
        /// </summary>
        static ushort ReferenceCrc(byte[] bytes, int offset, int count)
        {
            int crc = 0xFFFF;
            for (int i = offset; i < offset + count; i++)
            {
                crc ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return (ushort)crc;
        }

        /// <summary>
        /// Writes the log to the given report path in UTF-8 with a byte order mark.
        /// </summary>
        internal static int Run(string report)
        {
            // A GUID suffix gives each run its own folder. It is left in place and its path is
            // logged for inspection.
            string directory = Path.Combine(Path.GetTempPath(), "md203_exe_test_" + Guid.NewGuid().ToString("N"));
            StringBuilder log = new StringBuilder();
            try
            {
                Directory.CreateDirectory(directory);

                byte[] ascii = Encoding.ASCII.GetBytes("123456789");
                // 0x4B37 is the published check value of this CRC-16 variant for "123456789".
                Check(ImageBuilder.Crc16(ascii, 0, ascii.Length) == 0x4B37, "CRC standard vector");

                // 0xD6FF bytes from 0x2800 end at 0x2800 + 0xD6FF = 0xFEFF, the largest end the
                // later check accepts; the formula gives a non-repeating byte pattern.
                byte[] app = new byte[0xD6FF];
                for (int i = 0; i < app.Length; i++) app[i] = (byte)((i * 37 + 11) & 0xFF);
                FirmwareImage image = new FirmwareImage { Start = 0x2800, Data = app };
                byte[] feature = ImageBuilder.Feature(image);
                // Rounds up to whole 512-byte groups: (55039 + 511) / 512 = 108 groups, the last
                // holding 55039 - 107 * 512 = 255 bytes. Group CRCs are expected as little-endian
                // words from offset 3.
                for (int group = 0; group < (app.Length + 511) / 512; group++)
                    Check(BitConverter.ToUInt16(feature, 3 + group * 2) ==
                        ReferenceCrc(app, group * 512, Math.Min(512, app.Length - group * 512)),
                        "APP group CRC");
                ushort featureStoredCrc = BitConverter.ToUInt16(feature, 0);
                // The feature CRC is expected in bytes 0–1, computed with those bytes zeroed, so
                // they are cleared in place before the recompute.
                feature[0] = 0; feature[1] = 0;
                Check(featureStoredCrc == ReferenceCrc(feature, 0, feature.Length), "Feature CRC");

                string hex = Path.Combine(directory, "roundtrip.hex");
                File.WriteAllText(hex, ImageBuilder.Hex(new[] { new HexSegment(image.Start, image.Data) }), Encoding.ASCII);
                FirmwareImage roundTrip = ImageBuilder.Read(hex, 0x2800, 0xFF00, false);
                Check(roundTrip.Data.Length == app.Length, "MD203 HEX roundtrip length");
                for (int i = 0; i < app.Length; i++) Check(roundTrip.Data[i] == app[i], "MD203 HEX roundtrip byte");
                log.AppendLine("PASS CRC reference, 256B feature and MD203 APP address roundtrip.");

                bool rejected = false;
                try
                {
                    // 55040 is 0xD700, so the end reaches 0x2800 + 0xD700 = 0xFF00, one past the
                    // accepted limit.
                    ImageBuilder.Feature(new FirmwareImage { Start = 0x2800, Data = new byte[55040] });
                }
                catch (InvalidDataException) { rejected = true; }
                Check(rejected, "Reject end address equal to 0xFF00");

                rejected = false;
                try
                {
                    // A 0x010C-byte image ends exactly at start plus 0x010C, so its last byte sits
                    // at start + 0x010B; the builder must refuse it.
                    ImageBuilder.Feature(new FirmwareImage { Start = 0x2800, Data = new byte[0x010C] });
                }
                catch (InvalidDataException) { rejected = true; }
                Check(rejected, "Require the actual APP entry at start plus 0x010C");

                byte[] app512 = new byte[0x200];
                string shifted = Path.Combine(directory, "shifted.hex");
                File.WriteAllText(shifted, ImageBuilder.Hex(new[] { new HexSegment(0x6000, app512) }), Encoding.ASCII);
                // The image is placed at 0x6000 instead of 0x2800. With the flag set, Read is
                // expected to keep that actual start.
                FirmwareImage detected = ImageBuilder.Read(shifted, 0x2800, 0xFF00, true);
                byte[] shiftedFeature = ImageBuilder.Feature(detected);
                // The feature stores the start as a 32-bit word at 0xF8 and the end (start plus
                // length) at 0xFC: 0x6000 + 0x200 = 0x6200.
                Check(detected.Start == 0x6000 && BitConverter.ToUInt32(shiftedFeature, 0xF8) == 0x6000,
                    "HEX actual start must be retained");
                Check(BitConverter.ToUInt16(shiftedFeature, 0xF4) == 0x200 &&
                    BitConverter.ToUInt32(shiftedFeature, 0xFC) == 0x6200, "CRC512 and actual end");
                Check(BitConverter.ToUInt32(ImageBuilder.Feature(image), 0xFC) == 0xFEFF,
                    "Largest accepted APP end is 0xFEFF");
                log.AppendLine("PASS MD203 strict end boundary, 0x010C entry, CRC512 and HEX start detection.");

                string holeHex = Path.Combine(directory, "holes.IHEX");
                // Two segments leave a gap from 0x2804 to 0x290F. The data length becomes 0x2912 -
                // 0x2800 = 0x112, of which 0x110 - 4 = 0x10C bytes are filled gap.
                File.WriteAllText(holeHex, ImageBuilder.Hex(new[] {
                    new HexSegment(0x2800, new byte[] { 1, 2, 3, 4 }),
                    new HexSegment(0x2910, new byte[] { 0xA5, 0x5A })
                }), Encoding.ASCII);
                FirmwareImage filled = ImageBuilder.Read(holeHex, 0x2800, 0xFF00, true);
                Check(filled.Data.Length == 0x112 && filled.HoleCount == 0x10C,
                    "Hole fill must not extend APP size");
                for (int i = 4; i < 0x110; i++) Check(filled.Data[i] == 0, "All MD203 gaps must be 00");
                Check(filled.Data[0] == 1 && filled.Data[0x110] == 0xA5 && filled.Data[0x111] == 0x5A,
                    "Preserve actual bytes");
                byte[] filledFeature = ImageBuilder.Feature(filled);
                // The end follows the real data, 0x2800 + 0x112 = 0x2912. Since 0x112 is under
                // 512, the single group CRC at offset 3 covers every byte, including the zeroed
                // gap.
                Check(BitConverter.ToUInt32(filledFeature, 0xFC) == 0x2912, "Keep actual end, no fixed 0x7580");
                Check(BitConverter.ToUInt16(filledFeature, 3) == ReferenceCrc(filled.Data, 0, filled.Data.Length),
                    "CRC includes zero-filled holes");
                string normalized = Path.Combine(directory, "normalized.ihex");
                File.WriteAllText(normalized, ImageBuilder.Hex(new[] { new HexSegment(filled.Start, filled.Data) }), Encoding.ASCII);
                // Rewriting the filled data as one contiguous segment and reading it back should
                // find no holes, so filled gaps are written out as explicit bytes.
                FirmwareImage normalizedImage = ImageBuilder.Read(normalized, 0x2800, 0xFF00, true);
                Check(normalizedImage.HoleCount == 0, "Output must explicitly program gap bytes");
                for (int i = 0; i < filled.Data.Length; i++) Check(normalizedImage.Data[i] == filled.Data[i], "Normalized zero-filled bytes roundtrip");
                log.AppendLine("PASS 00 hole fill, explicit gap output, unchanged actual end and independent CRC.");

                // Each HEX text breaks one rule of Read on a known physical line: a wrong checksum
                // (01+28+00+00+01 needs D6), a record after EOF behind a blank line that still
                // counts, a byte at the exclusive limit 0xFF00, and 0x2800 written twice with
                // different values. Each must be rejected for that reason, naming the line.
                string[] badHex = {
                    ":0128000001D5\n:00000001FF\n",
                    ":0128000001D6\n\n:00000001FF\n:00000001FF\n",
                    ":0128000001D6\n:01FF000001FF\n:00000001FF\n",
                    ":0128000001D6\n:0128000002D5\n:00000001FF\n"
                };
                string[] badMessage = { "第1行：HEX记录校验和错误", "第4行：EOF之后仍有记录", "第2行：地址0x0000FF00超出允许区域", "第2行：重叠地址的数据冲突" };
                for (int i = 0; i < badHex.Length; i++)
                {
                    string badPath = Path.Combine(directory, "bad" + i + ".hex");
                    File.WriteAllText(badPath, badHex[i], Encoding.ASCII);
                    string message = null;
                    try { ImageBuilder.Read(badPath, 0x2800, 0xFF00, true); }
                    catch (InvalidDataException rejection) { message = rejection.Message; }
                    Check(message != null && message.StartsWith(badMessage[i], StringComparison.Ordinal), "HEX reject: " + badMessage[i]);
                }
                log.AppendLine("PASS HEX rejects wrong checksum, record after EOF, byte outside range and conflicting overlap by line.");

                string batch = Path.Combine(directory, "batch");
                string bootDir = Path.Combine(batch, "BOOT");
                string appDir = Path.Combine(batch, "APP");
                string output = Path.Combine(batch, "OUTPUT");
                // BatchRunner.Run is given the parent folder and is expected to find the BOOT, APP
                // and OUTPUT subfolders under it.
                Directory.CreateDirectory(bootDir); Directory.CreateDirectory(appDir); Directory.CreateDirectory(output);
                File.WriteAllBytes(Path.Combine(bootDir, "boot.bin"), new byte[] { 1, 2, 3, 4 });
                File.WriteAllBytes(Path.Combine(appDir, "GOOD.bin"), app);
                File.WriteAllText(Path.Combine(output, "FW_ORPHAN.ihex"), "KEEP");
                File.WriteAllText(Path.Combine(output, "ERR.txt"), "OLD");
                // One BOOT file and one APP binary should give FW_GOOD.ihex. A stale ERR.txt must
                // be removed, and an output file with no matching APP must stay untouched.
                BatchSummary first = BatchRunner.Run(batch, null);
                Check(!first.HasErrors && first.Success == 1 && File.Exists(Path.Combine(output, "FW_GOOD.ihex")), "Successful batch");
                Check(!File.Exists(Path.Combine(output, "ERR.txt")) && File.ReadAllText(Path.Combine(output, "FW_ORPHAN.ihex")) == "KEEP", "Clear ERR only; preserve unrelated output");

                // The content is only an end-of-file record with no data, so this APP is expected
                // to fail.
                File.WriteAllText(Path.Combine(appDir, "BAD.ihex"), ":00000001FE");
                File.WriteAllText(Path.Combine(output, "FW_BAD.ihex"), "STALE");
                BatchSummary second = BatchRunner.Run(batch, null);
                // The failure removes only FW_BAD.ihex, still counts GOOD as a success, and
                // recreates ERR.txt.
                Check(second.Success == 1 && second.Failed == 1 && !File.Exists(Path.Combine(output, "FW_BAD.ihex")), "Only corresponding failed APP removed");
                Check(File.Exists(Path.Combine(output, "FW_GOOD.ihex")) && File.Exists(Path.Combine(output, "ERR.txt")), "Continue after APP failure");
                Check(File.ReadAllText(Path.Combine(output, "FW_ORPHAN.ihex")) == "KEEP", "Unrelated output preserved after failure");
                log.AppendLine("PASS per-APP cleanup, continuation, ERR creation/removal and unrelated-output preservation.");

                // A second BOOT file is a whole-batch error: nothing succeeds, and existing output
                // must stay byte-for-byte the same.
                File.WriteAllBytes(Path.Combine(bootDir, "extra.bin"), new byte[] { 1 });
                string before = File.ReadAllText(Path.Combine(output, "FW_GOOD.ihex"));
                BatchSummary countErr = BatchRunner.Run(batch, null);
                Check(countErr.HasErrors && countErr.Success == 0 && File.ReadAllText(Path.Combine(output, "FW_GOOD.ihex")) == before, "BOOT count failure preserves output");
                File.Delete(Path.Combine(bootDir, "extra.bin"));
                // An empty BOOT file should fail to parse and likewise leave earlier output
                // unchanged.
                File.WriteAllText(Path.Combine(bootDir, "boot.bin"), "");
                BatchSummary bootParseErr = BatchRunner.Run(batch, null);
                Check(bootParseErr.HasErrors && File.ReadAllText(Path.Combine(output, "FW_GOOD.ihex")) == before, "BOOT parse failure preserves output");
                File.WriteAllBytes(Path.Combine(bootDir, "boot.bin"), new byte[] { 1, 2, 3, 4 });
                File.Delete(Path.Combine(appDir, "BAD.ihex"));
                // DUP.bin, DUP.hex and DUP.ihex share a stem and would all map to FW_DUP.ihex. All
                // three are expected to fail without overwriting it.
                File.WriteAllBytes(Path.Combine(appDir, "DUP.bin"), new byte[] { 1 });
                File.WriteAllText(Path.Combine(appDir, "DUP.hex"), ImageBuilder.Hex(new[] {
                    new HexSegment(0x2800, new byte[] { 2 })}), Encoding.ASCII);
                File.WriteAllText(Path.Combine(output, "FW_DUP.ihex"), "PRESERVE");
                string dupHex = Path.Combine(appDir, "DUP.ihex");
                File.WriteAllText(dupHex, ImageBuilder.Hex(new[] {
                    new HexSegment(0x2800, new byte[] { 3 })}), Encoding.ASCII);
                // The mixed-case extension checks that input extensions are matched without regard
                // to case.
                string ihexInput = Path.Combine(appDir, "IHEX_OK.IhEx");
                File.WriteAllText(ihexInput, ImageBuilder.Hex(new[] { new HexSegment(0x2800, new byte[512]) }), Encoding.ASCII);
                // The BOOT is replaced by an Intel HEX file at address 0, so this run also covers
                // a BOOT in HEX form.
                File.Delete(Path.Combine(bootDir, "boot.bin"));
                string bootIhex = Path.Combine(bootDir, "boot.IHEX");
                File.WriteAllText(bootIhex, ImageBuilder.Hex(new[] { new HexSegment(0, new byte[] { 1, 2, 3, 4 }) }), Encoding.ASCII);
                BatchSummary collision = BatchRunner.Run(batch, null);
                // The two successes are GOOD and IHEX_OK, and the three failures are the DUP
                // files.
                Check(collision.Success == 2 && collision.Failed == 3 && File.ReadAllText(Path.Combine(output, "FW_DUP.ihex")) == "PRESERVE", "Name collision cannot overwrite ambiguous output");
                Check(File.Exists(Path.Combine(output, "FW_IHEX_OK.ihex")), "Case-insensitive APP IHEX input produces IHEX output");
                Check(!File.Exists(Path.Combine(output, "FW_IHEX_OK.hex")), "No legacy HEX output is generated");
                log.AppendLine("PASS BOOT IHEX, APP mixed-case IHEX, IHEX output and HEX/IHEX/BIN collision handling.");
                log.AppendLine("PASS BOOT count/parse failure and per-APP cleanup with IHEX names.");
                log.AppendLine("ALL TESTS PASSED");
                log.AppendLine("Artifacts: " + directory);
                File.WriteAllText(report, log.ToString(), new UTF8Encoding(true));
                return 0;
            }
            catch (Exception exception)
            {
                log.AppendLine("FAILED: " + exception);
                log.AppendLine("Artifacts: " + directory);
                // A report that cannot be written is ignored, so the failure still returns 1
                // instead of throwing.
                try { File.WriteAllText(report, log.ToString(), new UTF8Encoding(true)); } catch { }
                return 1;
            }
        }
    }
}
