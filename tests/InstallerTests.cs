/*
 * Tests drive the Installer assembly by calling its private static methods through reflection and
 * by running the built executable under mono. Each test gets its own temporary root: Game creates
 * folders under it and Dispose deletes it. Refusal tests record the bytes of wa32.exe before
 * acting and compare them afterwards, so a refused run must leave the file untouched. Archive and
 * Plan build small binary inputs for ParseMag and ApplyDelta. Each case then checks either the
 * parsed result or the message of the exception it throws.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Windows.Forms;
using Xunit;

// Drives the private static members of the built Installer.exe by reflection, on game folders
// made in a temporary directory for each test.
public sealed class InstallerTests : IDisposable
{
    /// <summary>
    /// Both the window test and the command-line test match this only as a prefix, so the shown
    /// message may carry more text after it.
    /// </summary>
    private const string VersionRefusal = "지원하지 않는 파일 버전입니다: wa32.exe";
    /// <summary>
    /// Loaded once by name; Call takes methods from it, and Run starts the file at its Location.
    /// </summary>
    private static readonly Assembly Program = Assembly.Load("Installer");
    /// <summary>
    /// xUnit makes a new instance for each test, so every test gets a fresh GUID-named root. The
    /// folder itself is created only when a test makes a subfolder inside it.
    /// </summary>
    private readonly string root = Path.Combine(Path.GetTempPath(), "installer-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        // Needs a Unix rm. If nothing was ever created under root, rm -rf ends quietly.
        Process.Start("rm", "-rf \"" + root + "\"").WaitForExit();
    }

    /// <summary>
    /// Finds the private static method by name alone, so the name must not be overloaded. Null is
    /// the target because the method is static.
    /// </summary>
    private static object Call(string name, params object[] args)
    {
        try
        {
            return Program.GetType("Installer").GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }
        catch (TargetInvocationException e)
        {
            // Rethrows the inner exception with its stack trace, so Assert.Throws sees the
            // method's own exception type rather than TargetInvocationException.
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            // Not reached; the language still needs the catch block to end in a throw or return.
            throw;
        }
    }

    // A game folder holding only a stand-in wa32.exe; returns the path of that file.
    private string Game(string name)
    {
        string folder = Path.Combine(root, name);
        Directory.CreateDirectory(folder);
        string client = Path.Combine(folder, "wa32.exe");
        // The file holds plain text, which the tests expect the version check to refuse.
        File.WriteAllText(client, "stand-in client, not the game\n");
        return client;
    }

    private static object Field(object item, string name)
    {
        // Reads a private instance field, such as those of ParseMag entries or Files specs.
        return item.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(item);
    }

    private static string Run(string arguments, out int exitCode)
    {
        // The arguments are appended as raw text, so callers quote any paths themselves. UTF-8
        // decoding is needed because the messages are not ASCII.
        ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Program.Location + "\" " + arguments) { UseShellExecute = false, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
        using (Process process = Process.Start(start))
        {
            // Output is read to the end before waiting, so a child that fills the pipe cannot
            // block the wait.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            exitCode = process.ExitCode;
            return output;
        }
    }

    [Fact]
    public void WindowAsksForAFileThenRefusesAnUnknownClientInRed()
    {
        string client = Game("window");
        byte[] before = File.ReadAllBytes(client);
        using (Form form = (Form)Call("Form"))
        {
            // The form must be shown, because PerformClick only clicks a button that can be
            // selected, and a hidden control cannot.
            form.Show();
            Control status = form.Controls["Status"];
            // Single throws if no button, or more than one, carries this label.
            Button apply = form.Controls.OfType<Button>().Single(button => button.Text == "패치 적용");
            apply.PerformClick();
            // With no path entered yet, the first click only prompts and touches no file.
            Assert.Equal("먼저 파일 선택을 눌러 wa32.exe를 선택하세요.", status.Text);
            form.Controls["ClientPath"].Text = client;
            apply.PerformClick();
            Assert.StartsWith(VersionRefusal, status.Text);
            // A refusal also turns the status text Firebrick.
            Assert.Equal(Color.Firebrick, status.ForeColor);
        }
        Assert.Equal(before, File.ReadAllBytes(client));
    }

    [Theory]
    [InlineData("--apply")]
    [InlineData("--restore")]
    public void CommandLineRefusesAnUnknownClientAndLeavesItUnchanged(string mode)
    {
        string client = Game("cli");
        byte[] before = File.ReadAllBytes(client);
        int exitCode;
        string output = Run(mode + " \"" + client + "\"", out exitCode);
        Assert.StartsWith(VersionRefusal, output);
        // A refused client exits with 2, the same code as a usage error.
        Assert.Equal(2, exitCode);
        Assert.Equal(before, File.ReadAllBytes(client));
    }

    [Fact]
    public void BadArgumentsPrintUsage()
    {
        // The first set lacks a path and the second uses an unknown mode. Both print the usage
        // line.
        foreach (string arguments in new[] { "--apply", "--patch wa32.exe" })
        {
            int exitCode;
            Assert.Equal("Usage: --apply|--restore <wa32.exe>", Run(arguments, out exitCode).Trim());
            Assert.Equal(2, exitCode);
        }
    }

    [Fact]
    public void ApplyRefusesWrongNameMissingFileAndLinkedFolder()
    {
        string client = Game("real");
        // The path only changes the extension, so the refusal comes from the file name. False
        // selects apply, not restore.
        Assert.Equal("게임 폴더의 wa32.exe를 선택하세요.", Assert.Throws<InvalidOperationException>(() => Call("Apply", Path.ChangeExtension(client, ".bak"), false)).Message);
        Assert.StartsWith("필요한 파일이 없습니다: wa32.exe", Assert.Throws<InvalidOperationException>(() => Call("Apply", Path.Combine(root, "missing", "wa32.exe"), false)).Message);
        // Links the folder "link" to "real". wa32.exe can be reached through the link, yet Apply
        // still refuses it.
        Process.Start("ln", "-s \"" + Path.Combine(root, "real") + "\" \"" + Path.Combine(root, "link") + "\"").WaitForExit();
        Assert.StartsWith("연결된 파일·폴더는 지원하지 않습니다.", Assert.Throws<InvalidOperationException>(() => Call("Apply", Path.Combine(root, "link", "wa32.exe"), false)).Message);
    }

    [Fact]
    public void DamagedBackupStopsRestore()
    {
        string client = Game("backup");
        string backup = Path.Combine(root, "backup", ".dravovia-patch-backup-v105");
        Directory.CreateDirectory(backup);
        // An empty backup folder is refused as incomplete before any file is read.
        Assert.StartsWith("복원 백업이 불완전합니다.", Assert.Throws<InvalidOperationException>(() => Call("Apply", client, true)).Message);
        Array files = (Array)Program.GetType("Installer").GetField("Files", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        // A manifest with a header line and one row per name in Files, each followed by a tab and
        // 0. It gets past the completeness check but fails with InvalidDataException, which Error
        // turns into the integrity message.
        File.WriteAllLines(Path.Combine(backup, "manifest.tsv"), new[] { "DravoVia local backup v1.04" }.Concat(files.Cast<object>().Select(spec => Field(spec, "Name") + "\t0")));
        Exception error = Assert.Throws<InvalidDataException>(() => Call("Apply", client, true));
        Assert.StartsWith("패치 무결성 확인에 실패했습니다.", (string)Call("Error", error));
    }

    // Two entries: key 1 "abc" at 40 and key 2 "xy" at 47, each framed by its markers. Each row
    // gives key, offset and size.
    private static byte[] Archive(params int[] rows)
    {
        byte[] data = new byte[53];
        data[0] = 100;
        data[1] = 77;
        // Byte 7 holds the row count; six values make two rows.
        data[7] = (byte)(rows.Length / 3);
        for (int index = 0; index < rows.Length; index++)
        {
            // Row r starts at 8 + 16r, and its three values sit at offsets 0, 8 and 12. Each value
            // is stored big-endian in bytes 2 and 3 of its slot. For example, value index 3 (key
            // 2) lands at 24, so data[27] = 2.
            int position = 8 + 16 * (index / 3) + new[] { 0, 8, 12 }[index % 3];
            data[position + 2] = (byte)(rows[index] >> 8);
            data[position + 3] = (byte)rows[index];
        }
        // Fills bytes 40 to 52, which ends the 53-byte buffer exactly.
        new byte[] { 115, 77, 97, 98, 99, 101, 77, 115, 77, 120, 121, 101, 77 }.CopyTo(data, 40);
        return data;
    }

    private static string MagFailure(byte[] data)
    {
        return Assert.Throws<InvalidOperationException>(() => Call("ParseMag", data, "mag/test.dat")).Message;
    }

    [Fact]
    public void ParseMagReadsEntriesAndRejectsEachDamage()
    {
        var entries = ((System.Collections.IEnumerable)Call("ParseMag", Archive(1, 40, 3, 2, 47, 2), "mag/test.dat")).Cast<object>()
            .Select(entry => string.Join(",", new[] { "Key", "RowPosition", "Offset", "Size" }.Select(field => Field(entry, field))));
        // RowPosition 8 and 24 are where Archive placed the two rows.
        Assert.Equal(new[] { "1,8,40,3", "2,24,47,2" }, entries);
        byte[] header = Archive(1, 40, 3, 2, 47, 2);
        header[1] = 0;
        // A bad header gives the full message: the file name, then a note that nothing was
        // changed.
        Assert.Equal("자료를 안전하게 처리할 수 없습니다: mag/test.dat\r\nMAG 형식이 다릅니다. 파일은 변경하지 않았습니다.", MagFailure(header));
        Assert.Contains("자료 범위가 올바르지 않습니다.", MagFailure(Archive(1, 40, 3, 2, 47, 3)));
        byte[] marker = Archive(1, 40, 3, 2, 47, 2);
        marker[45] = 0;
        Assert.Contains("자료 경계가 손상되었습니다.", MagFailure(marker));
        // Key 1 appears twice with different content.
        Assert.Contains("내용이 다른 중복 항목이 있습니다.", MagFailure(Archive(1, 40, 3, 1, 47, 2)));
        // Both keys point at offset 40, so their regions overlap.
        Assert.Contains("자료 영역이 겹칩니다.", MagFailure(Archive(1, 40, 3, 2, 40, 3)));
    }

    // Plan for "copy source[start, start + size), then the literal xy" into five bytes.
    private static byte[] Plan(uint marker, int start, int size)
    {
        MemoryStream plan = new MemoryStream();
        using (BinaryWriter writer = new BinaryWriter(plan))
        {
            writer.Write(marker);
            // BinaryWriter writes little-endian. The length written here is size plus the two
            // literal bytes, 5 for size 3.
            writer.Write(size + 2);
            writer.Write(2);
            writer.Write((byte)0);
            writer.Write(start);
            writer.Write(size);
            writer.Write((byte)1);
            writer.Write(2);
            writer.Write(Encoding.ASCII.GetBytes("xy"));
        }
        return plan.ToArray();
    }

    [Fact]
    public void ApplyDeltaBuildsTheTargetAndRejectsBadPlans()
    {
        byte[] source = Encoding.ASCII.GetBytes("ABCDEFGH");
        // The hash of the expected output is passed in, so ApplyDelta checks what it builds.
        string target = (string)Call("Hash", Encoding.ASCII.GetBytes("CDExy"));
        Assert.Equal("CDExy", Encoding.ASCII.GetString((byte[])Call("ApplyDelta", source, Plan(827343937u, 2, 3), target)));
        Assert.Throws<InvalidDataException>(() => Call("ApplyDelta", source, Plan(827343938u, 2, 3), target));
        // Start 6 with size 3 reaches past the 8-byte source.
        Assert.Throws<InvalidDataException>(() => Call("ApplyDelta", source, Plan(827343937u, 6, 3), target));
        // Start 3 stays in range but builds DEFxy, whose hash differs from that of CDExy.
        Assert.Throws<InvalidDataException>(() => Call("ApplyDelta", source, Plan(827343937u, 3, 3), target));
    }

    [Fact]
    public void ErrorMapsEachExceptionTypeToItsMessage()
    {
        // InvalidOperationException messages pass through unchanged; every other type shown maps
        // to a fixed prefix.
        Assert.Equal("shown as is", Call("Error", new InvalidOperationException("shown as is")));
        Assert.StartsWith("폴더 쓰기 권한이 없습니다.", (string)Call("Error", new UnauthorizedAccessException()));
        Assert.StartsWith("게임 파일이 없습니다.", (string)Call("Error", new FileNotFoundException()));
        Assert.StartsWith("게임 파일이 없습니다.", (string)Call("Error", new DirectoryNotFoundException()));
        Assert.StartsWith("패치 무결성 확인에 실패했습니다.", (string)Call("Error", new InvalidDataException()));
        Assert.StartsWith("파일을 사용할 수 없습니다.", (string)Call("Error", new IOException()));
    }
}
