/*
 * Applies or removes a fixed set of changes to the game files next to a chosen wa32.exe, either
 * from a window or from --apply/--restore arguments. Apply first opens every listed file that
 * exists under an exclusive lock. It then builds each target image in memory: whole files go
 * through hash-keyed delta routes, and archives are handled entry by entry through embedded rules.
 * When applying, it also writes a verified backup of the unpatched images. Only after that does it
 * overwrite, create or delete files, re-reading each write to compare hashes, and on failure it
 * writes the earlier bytes back in reverse order. The Files table order is shared by the items,
 * the manifest lines and the backups.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Reflection;
using System.Text;

internal static class Installer
{
    /// <summary>
    /// Name of the backup folder inside the game folder, used by ReadBackup and SaveBackup; the
    /// temporary pending folder is this name plus a random suffix.
    /// </summary>
    private const string BackupName = ".dravovia-patch-backup-v105";

    /// <summary>
    /// Returns SHA-256 as 64 lowercase hex characters without dashes. Digest and Hashes produce the
    /// same format, so every hash comparison in this class is a plain string equality.
    /// </summary>
    private static string Hash(byte[] data)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
        }
    }

    /// <summary>
    /// Reads the whole stream from offset 0, whatever its current position, so it can re-read a
    /// stream right after Write. The 16 MiB cap keeps the int cast and the buffer in range. The
    /// loop is needed because Read may return fewer bytes than asked; a zero return before the
    /// buffer is full means the file shrank, and that raises EndOfStreamException.
    /// </summary>
    private static byte[] Read(FileStream stream)
    {
        if (stream.Length > 16777216L)
        {
            throw new InvalidOperationException("지원하지 않는 파일 크기입니다.");
        }
        stream.Position = 0L;
        byte[] buffer = new byte[(int)stream.Length];
        int total = 0;
        while (total < buffer.Length)
        {
            int read = stream.Read(buffer, total, buffer.Length - total);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }
            total += read;
        }
        return buffer;
    }

    /// <summary>
    /// Loads a gzip-compressed embedded resource and returns it only if its decompressed SHA-256
    /// equals the expected hash. A null hash returns null without touching resources, which is how
    /// the DLL row's missing Original reads as "absent". A missing resource or a hash mismatch
    /// raises InvalidDataException, which Error reports as an integrity failure.
    /// </summary>
    private static byte[] Payload(string name, string hash)
    {
        if (hash == null)
        {
            return null;
        }
        using (Stream resource = Assembly.GetExecutingAssembly().GetManifestResourceStream(name))
        {
            if (resource == null)
            {
                throw new InvalidDataException();
            }
            using (GZipStream gzip = new GZipStream(resource, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                gzip.CopyTo(output);
                byte[] data = output.ToArray();
                // The size cap and the hash are checked on the decompressed bytes, so a resource
                // that expands past 16 MiB is rejected even if it would otherwise match.
                if (data.Length > 16777216 || Hash(data) != hash)
                {
                    throw new InvalidDataException();
                }
                return data;
            }
        }
    }

    /// <summary>
    /// Overwrites the stream in place with data, then re-reads it and compares hashes, so a write
    /// counts as done only when the bytes on disk read back identical.
    /// </summary>
    private static void Write(FileStream stream, byte[] data)
    {
        stream.Position = 0L;
        stream.Write(data, 0, data.Length);
        // Truncates after writing. For example, replacing a 100-byte file with 60 bytes would
        // otherwise leave 40 stale bytes and fail the hash check.
        stream.SetLength(data.Length);
        // Flush(true) also flushes operating-system buffers, so the verification read that follows
        // is checking data already handed to the disk.
        stream.Flush(true);
        if (Hash(Read(stream)) != Hash(data))
        {
            throw new IOException("저장 후 확인 실패");
        }
    }

    /// <summary>
    /// Walks from the path up through every ancestor and rejects the first one that exists and is a
    /// reparse point (symbolic link or junction). Paths that do not exist yet are simply skipped,
    /// so a file or folder about to be created can be checked by its parents.
    /// </summary>
    private static void CheckPath(string path)
    {
        // The loop stops at the root because Path.GetDirectoryName of a root returns null.
        for (string current = path; !string.IsNullOrEmpty(current); current = Path.GetDirectoryName(current))
        {
            if (File.Exists(current) || Directory.Exists(current))
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                {
                    throw new InvalidOperationException("연결된 파일·폴더는 지원하지 않습니다. 실제 게임 폴더를 선택하세요.");
                }
            }
        }
    }

    /// <summary>
    /// Refuses to continue if a wa32 or DravoViaLogin process is running from the selected folder;
    /// same-named processes running from other folders are ignored.
    /// </summary>
    private static void EnsureClosed(string path)
    {
        foreach (string name in new string[] { "wa32", "DravoViaLogin" })
        {
            foreach (System.Diagnostics.Process process in System.Diagnostics.Process.GetProcessesByName(name))
            {
                try
                {
                    // Reading MainModule can throw Win32Exception, for example when access is
                    // denied; such a process is skipped rather than blocking the run. The
                    // InvalidOperationException is not caught here and reaches the caller.
                    try
                    {
                        if (string.Equals(Path.GetFullPath(process.MainModule.FileName), Path.Combine(Path.GetDirectoryName(path), name + ".exe"), StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidOperationException("게임이 실행 중입니다. 게임과 런처를 종료한 뒤 적용하세요.");
                        }
                    }
                    catch (Win32Exception)
                    {
                    }
                }
                finally
                {
                    // Each Process object is disposed whether it matched, threw or was ignored.
                    process.Dispose();
                }
            }
        }
    }

    private static void Fault(int point)
    {
    }

    /// <summary>
    /// Runs one apply or restore against the folder of the selected wa32.exe and returns the user
    /// message. Every file image is computed and checked before anything is written: hashes, rules,
    /// deltas and the backup. Any exception before the write loop therefore leaves the game files
    /// untouched. Exceptions propagate to Error for display.
    /// </summary>
    private static string Apply(string selected, bool restore)
    {
        string fullPath = Path.GetFullPath(selected);
        if (!string.Equals(Path.GetFileName(fullPath), "wa32.exe", StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("게임 폴더의 wa32.exe를 선택하세요.");
        }
        // The process check runs before any file is opened, so the user gets the "game is running"
        // message instead of a sharing error.
        EnsureClosed(fullPath);
        CheckPath(fullPath);
        string folder = Path.GetDirectoryName(fullPath);
        List<Item> items = new List<Item>();
        try
        {
            bool alreadyPatched = false;
            // A backup folder that exists but is damaged throws here, stopping both apply and
            // restore before any file is opened.
            Dictionary<string, byte[]> backup = ReadBackup(folder);
            // One Item is added per Spec in Files order. SaveBackup relies on items[i] matching
            // Files[i], and alreadyPatched is set by the wa32.exe row, which comes first, before
            // any archive row reads it.
            foreach (Spec spec in Files)
            {
                string filePath = Path.Combine(folder, spec.Name.Replace('/', Path.DirectorySeparatorChar));
                CheckPath(filePath);
                Item item = new Item(filePath);
                items.Add(item);
                // DravoViaBetaTools.dll is the only file allowed to be missing; its clean state is
                // "absent".
                if (item.Before == null && spec.Name != "DravoViaBetaTools.dll")
                {
                    throw new InvalidOperationException("필요한 파일이 없습니다: " + spec.Name + "\r\n공식 2.7.3 베타 설치와 자료 파일을 확인하세요. 파일은 변경하지 않았습니다.");
                }
                // A file is known when its whole-file hash is one of the spec's accepted hashes. A
                // missing file is never known.
                bool known = item.Before != null && Array.IndexOf(spec.Accepted, Hash(item.Before)) >= 0;
                if (spec.Name == "wa32.exe")
                {
                    alreadyPatched = item.Before != null && Hash(item.Before) == spec.Patched;
                }
                // Archive rows (non-null Rules) are merged entry by entry. When applying, Clean is
                // computed in restore mode without a backup, rebuilding the unpatched archive from
                // the current entries through deltas; that image is what the backup stores.
                if (spec.Rules != null)
                {
                    // ReadBackup adds every spec name, so the indexer cannot miss when a backup
                    // exists.
                    byte[] saved = backup == null ? null : backup[spec.Name];
                    item.After = MergeMag(spec, item.Before, restore, alreadyPatched, known, restore ? saved : null);
                    if (!restore)
                    {
                        item.Clean = MergeMag(spec, item.Before, true, false, known, null);
                    }
                }
                else
                {
                    // Whole-file rows must match an accepted hash exactly. There is no partial
                    // handling, so any other version is refused before writing.
                    if (item.Before != null && !known)
                    {
                        throw new InvalidOperationException("지원하지 않는 파일 버전입니다: " + spec.Name + "\r\n덮어쓰지 않았습니다. 설치 폴더와 베타 버전을 확인하세요.");
                    }
                    // Clean is the spec's original file reached by delta from the current bytes.
                    // For the DLL row Original is null, so its clean state is null, meaning no
                    // file.
                    item.Clean = spec.Original == null ? null : DeltaTo(spec, item.Before, spec.Original);
                    if (restore)
                    {
                        // Restoring without a backup targets Clean; the check below refuses that
                        // case if it would change anything.
                        item.After = backup == null ? item.Clean : backup[spec.Name];
                    }
                    else
                    {
                        // The DLL is shipped whole as an embedded resource. The other rows are
                        // reached by delta from whatever accepted version is installed.
                        item.After = spec.Name == "DravoViaBetaTools.dll" ? Payload("Patched.DravoViaBetaTools.dll", spec.Patched) : DeltaTo(spec, item.Before, spec.Patched);
                    }
                }
            }
            // Pending is true when any file would be created, deleted or changed in content.
            bool pending = items.Exists(i => (i.Before == null) != (i.After == null) || (i.Before != null && i.After != null && Hash(i.Before) != Hash(i.After)));
            // A restore without a backup fails only when it would change something. If nothing is
            // pending, it falls through and reports that there is nothing to remove.
            if (restore && backup == null)
            {
                if (pending)
                {
                    throw new InvalidOperationException("이 폴더에는 1.05 복원 백업이 없습니다. 먼저 패치를 적용하여 백업을 만든 뒤 해제하세요. 파일은 변경하지 않았습니다.");
                }
            }
            // The backup is written before any game file is touched. When a backup already exists,
            // SaveBackup leaves it as is, so it keeps the first unpatched images.
            if (!restore)
            {
                SaveBackup(folder, items, backup);
            }
            int step = 0;
            bool changedAny = false;
            try
            {
                foreach (Item item in items)
                {
                    // Files that are absent and should stay absent, or whose content already
                    // matches, are skipped. A run where every file is skipped ends with changedAny
                    // false.
                    if (item.Before == null && item.After == null)
                    {
                        continue;
                    }
                    if (item.Before != null && item.After != null && Hash(item.Before) == Hash(item.After))
                    {
                        continue;
                    }
                    changedAny = true;
                    Fault(100 + step);
                    // Changed is set before the delete or write, so a write that fails halfway is
                    // still rolled back.
                    item.Changed = true;
                    if (item.After == null)
                    {
                        // The item's own exclusive handle is closed first, because File.Delete
                        // cannot remove a file this process holds open without delete sharing.
                        item.Dispose();
                        File.Delete(item.Path);
                    }
                    else
                    {
                        // A null stream means the file did not exist. CreateNew fails if something
                        // created it in the meantime, and Created tells rollback that this run
                        // made the file.
                        if (item.Stream == null)
                        {
                            item.Stream = new FileStream(item.Path, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
                            item.Created = true;
                        }
                        Write(item.Stream, item.After);
                    }
                    step++;
                    Fault(step);
                }
            }
            catch (Exception error)
            {
                // Rollback: the first error is kept, and every item already marked Changed is put
                // back to its Before bytes.
                List<Exception> errors = new List<Exception>();
                errors.Add(error);
                // Items are undone in reverse order of writing. Each undo runs in its own try, so
                // one failing file does not stop the rest.
                for (int index = items.Count - 1; index >= 0; index--)
                {
                    Item item = items[index];
                    if (!item.Changed)
                    {
                        continue;
                    }
                    try
                    {
                        // A file that did not exist before is removed only if this run created it;
                        // otherwise its handle is just released.
                        if (item.Before == null)
                        {
                            item.Dispose();
                            if (item.Created)
                            {
                                File.Delete(item.Path);
                            }
                        }
                        else
                        {
                            // A file deleted during the forward pass has no stream. OpenOrCreate
                            // recreates it so Before can be written back.
                            if (item.Stream == null)
                            {
                                item.Stream = new FileStream(item.Path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                            }
                            Write(item.Stream, item.Before);
                        }
                    }
                    catch (Exception rollbackError)
                    {
                        errors.Add(rollbackError);
                    }
                }
                // If any undo also failed, the files may be mixed, so the user is told not to
                // start the game. Otherwise the original exception is rethrown with its stack
                // intact.
                if (errors.Count > 1)
                {
                    throw new InvalidOperationException("복원 중 파일 접근 문제가 발생했습니다. 게임을 실행하지 말고 적용기를 다시 실행하세요.", new AggregateException(errors));
                }
                throw;
            }
            // Nothing was written; the message depends on the direction.
            if (!changedAny)
            {
                return restore ? "제거할 패치가 없습니다. 게임 자료와 개인 설정은 유지됩니다." : "이미 v1.05 패치가 적용되어 있습니다. 기존 런처로 접속하세요.";
            }
            return restore ? "패치를 해제했습니다. 갱신·추가된 게임 자료와 개인 설정은 유지됩니다." : "v1.05 패치 적용 완료! 기존 DravoVia 런처로 접속하세요. 한/영과 커스텀 크기는 게임의 환경 설정에서 선택합니다.";
        }
        finally
        {
            // Releases the exclusive handles on every opened file on success, on failure and after
            // rollback.
            foreach (Item item in items)
            {
                item.Dispose();
            }
        }
    }

    /// <summary>
    /// Maps an exception to a user message. InvalidOperationException messages are shown verbatim,
    /// because this class puts user-facing text in them. Other known types get fixed texts, and
    /// anything else gets a general "file in use, changes are rolled back" message.
    /// </summary>
    private static string Error(Exception e)
    {
        if (e is InvalidOperationException)
        {
            return e.Message;
        }
        if (e is UnauthorizedAccessException)
        {
            return "폴더 쓰기 권한이 없습니다. 설치 폴더를 확인하거나 적용기를 관리자 권한으로 실행하세요.";
        }
        if (e is FileNotFoundException || e is DirectoryNotFoundException)
        {
            return "게임 파일이 없습니다. 베타 폴더의 wa32.exe를 선택하세요.";
        }
        if (e is InvalidDataException)
        {
            return "패치 무결성 확인에 실패했습니다. ZIP을 다시 풀어 주세요.";
        }
        return "파일을 사용할 수 없습니다. 게임과 런처를 종료하고 다시 시도하세요. 기록 중 오류가 나면 변경 전 상태로 되돌립니다.";
    }

    /// <summary>
    /// Entry point. With any arguments it runs once as a console command and returns 0 on success
    /// or 2 on any error. With no arguments it opens the window and returns 0 when it closes.
    /// STAThread is required for Windows Forms and its file dialog.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length > 0)
        {
            // Console output is UTF-8 without a byte-order mark, so the Korean messages survive
            // redirection without a BOM prefix.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            try
            {
                // Exactly two arguments are accepted, the mode and the path; anything else is
                // reported through Error as the usage text.
                if (args.Length != 2 || (args[0] != "--apply" && args[0] != "--restore"))
                {
                    throw new InvalidOperationException("Usage: --apply|--restore <wa32.exe>");
                }
                Console.WriteLine(Apply(args[1], args[0] == "--restore"));
                return 0;
            }
            catch (Exception error)
            {
                Console.WriteLine(Error(error));
                return 2;
            }
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // Runs the message loop until the window closes.
        Application.Run(Form());
        return 0;
    }

    /// <summary>
    /// Builds the fixed-size patch window. The path box is read-only and is filled either
    /// automatically or by the file dialog. Both action buttons share one handler that calls Apply
    /// and shows its result or mapped error in the status label.
    /// </summary>
    private static Form Form()
    {
        Form form = new Form { Text = "DravoVia v1.05 간편 패치", ClientSize = new Size(720, 508), Font = new Font("맑은 고딕", 10f), AutoScaleMode = AutoScaleMode.None, StartPosition = FormStartPosition.CenterScreen, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false };
        Label title = new Label { Text = "DravoVia 간편 패치", Location = new Point(28, 22), Size = new Size(658, 40), Font = new Font("맑은 고딕", 20f, FontStyle.Bold) };
        Label subtitle = new Label { Text = "공식 베타 2.7.3-alpha build 325 전용 · 패치 v1.05", Location = new Point(30, 72), Size = new Size(660, 26), ForeColor = Color.DimGray };
        Label features = new Label { Text = "한/영 전환 · 화면 크기 조절 · 채팅 휠\r\n한국어 모드에서 한글 입력 자동 제스처 방지", Location = new Point(30, 115), Size = new Size(660, 62) };
        Label steps = new Label { Text = "게임과 런처 종료 → wa32.exe 선택 → 패치 적용", Location = new Point(30, 195), Size = new Size(660, 28), Font = new Font("맑은 고딕", 11f, FontStyle.Bold) };
        TextBox path = new TextBox { Name = "ClientPath", ReadOnly = true, Location = new Point(30, 239), Size = new Size(518, 28) };
        Button browse = new Button { Text = "파일 선택", Location = new Point(562, 235), Size = new Size(126, 38) };
        Button apply = new Button { Text = "패치 적용", Location = new Point(30, 294), Size = new Size(252, 46) };
        Button restore = new Button { Text = "패치 해제", Location = new Point(300, 294), Size = new Size(252, 46) };
        Label notes = new Label { Text = "접속 후: 파일 → 환경 설정에서 한국어/English와 커스텀 크기를 선택하세요.\r\n로그인 정보·개인 설정은 유지됩니다. 복원 백업 폴더는 삭제하지 마세요.", Location = new Point(30, 363), Size = new Size(660, 58), ForeColor = Color.DimGray };
        Label status = new Label { Name = "Status", Text = "먼저 기존 베타 폴더의 wa32.exe를 선택하세요.", Location = new Point(30, 432), Size = new Size(660, 61), ForeColor = Color.DimGray };
        // If the tool sits in the game folder, the wa32.exe beside it is pre-selected.
        string localClient = Path.Combine(Application.StartupPath, "wa32.exe");
        if (File.Exists(localClient))
        {
            path.Text = localClient;
        }
        browse.Click += (sender, e) =>
        {
            // The filter lists only files named wa32.exe. Apply still rechecks the name, because
            // command-line paths never pass through this dialog.
            using (OpenFileDialog dialog = new OpenFileDialog { Title = "게임 폴더의 wa32.exe 선택", Filter = "DravoVia (wa32.exe)|wa32.exe", CheckFileExists = true })
            {
                if (dialog.ShowDialog(form) == DialogResult.OK)
                {
                    path.Text = dialog.FileName;
                }
            }
        };
        // Shared handler for both buttons; the argument selects restore.
        Action<bool> run = restoreFiles =>
        {
            if (path.Text.Length == 0)
            {
                status.Text = "먼저 파일 선택을 눌러 wa32.exe를 선택하세요.";
                return;
            }
            // Inputs are disabled while Apply runs synchronously on the UI thread. The finally
            // block re-enables them whether Apply returns or throws.
            apply.Enabled = restore.Enabled = browse.Enabled = false;
            form.UseWaitCursor = true;
            try
            {
                status.Text = Apply(path.Text, restoreFiles);
                status.ForeColor = Color.DarkGreen;
            }
            catch (Exception error)
            {
                status.Text = Error(error);
                // Success is shown in green and errors in red, using the text from Apply or Error.
                status.ForeColor = Color.Firebrick;
            }
            finally
            {
                apply.Enabled = restore.Enabled = browse.Enabled = true;
                form.UseWaitCursor = false;
            }
        };
        apply.Click += (sender, e) => run(false);
        restore.Click += (sender, e) => run(true);
        form.Controls.AddRange(new Control[] { title, subtitle, features, steps, path, browse, apply, restore, notes, status });
        return form;
    }

    /// <summary>
    /// Reads a big-endian 16-bit value. For example, bytes 0x01, 0x02 give 258.
    /// </summary>
    private static int U16(byte[] data, int position)
    {
        return data[position] << 8 | data[position + 1];
    }

    /// <summary>
    /// Reads a big-endian unsigned 32-bit value; the uint casts keep the top byte shift from going
    /// negative.
    /// </summary>
    private static uint U32(byte[] data, int position)
    {
        return (uint)data[position] << 24 | (uint)data[position + 1] << 16 | (uint)data[position + 2] << 8 | (uint)data[position + 3];
    }

    /// <summary>
    /// Writes value big-endian, the inverse of U32. Offsets and sizes stay under 16 MiB, so they
    /// fit in an int.
    /// </summary>
    private static void Put32(byte[] data, int position, int value)
    {
        data[position] = (byte)(value >> 24);
        data[position + 1] = (byte)(value >> 16);
        data[position + 2] = (byte)(value >> 8);
        data[position + 3] = (byte)value;
    }

    /// <summary>
    /// Archive failures are InvalidOperationException, so Error shows their text verbatim. The "not
    /// changed" note holds because MergeMag always runs before the write loop.
    /// </summary>
    private static InvalidOperationException MagError(string name, string reason)
    {
        return new InvalidOperationException("자료를 안전하게 처리할 수 없습니다: " + name + "\r\n" + reason + " 파일은 변경하지 않았습니다.");
    }

    /// <summary>
    /// Parses and checks an archive, returning its table entries in table order. The header has two
    /// fixed marker bytes, then a big-endian entry count at offset 6. Each 16-byte table row holds
    /// the key in bytes 0–3, the offset in bytes 8–11 and the size in bytes 12–15. Each entry's
    /// content is framed by two marker bytes before and two after, so it spans size + 4 bytes.
    /// </summary>
    private static List<MagEntry> ParseMag(byte[] data, string name)
    {
        if (data == null || data.Length < 8 || data[0] != 100 || data[1] != 77)
        {
            throw MagError(name, "MAG 형식이 다릅니다.");
        }
        int count = U16(data, 6);
        // For example, count = 3 gives tableEnd = 8 + 48 = 56, so every offset must be at least
        // 56.
        int tableEnd = 8 + 16 * count;
        if (count == 0 || tableEnd > data.Length)
        {
            throw MagError(name, "자료 목록이 손상되었습니다.");
        }
        List<MagEntry> entries = new List<MagEntry>();
        Dictionary<int, string> digests = new Dictionary<int, string>();
        for (int index = 0; index < count; index++)
        {
            int position = 8 + 16 * index;
            int key = U16(data, position) << 16 | U16(data, position + 2);
            uint offset = U32(data, position + 8);
            uint size = U32(data, position + 12);
            // ulong arithmetic stops offset + size + 4 from wrapping. The 4 covers the leading and
            // trailing markers.
            if (offset < tableEnd || (ulong)offset + size + 4UL > (ulong)data.Length)
            {
                throw MagError(name, "자료 범위가 올바르지 않습니다.");
            }
            int start = (int)offset;
            int length = (int)size;
            if (data[start] != 115 || data[start + 1] != 77 || data[start + length + 2] != 101 || data[start + length + 3] != 77)
            {
                throw MagError(name, "자료 경계가 손상되었습니다.");
            }
            byte[] content = new byte[length];
            Buffer.BlockCopy(data, start + 2, content, 0, length);
            string digest = Hash(content);
            string existing;
            // The same key may appear more than once only if every copy has identical content.
            // This lets later code treat a key as one logical entry.
            if (digests.TryGetValue(key, out existing) && existing != digest)
            {
                throw MagError(name, "내용이 다른 중복 항목이 있습니다.");
            }
            digests[key] = digest;
            // RowPosition is the byte position of the table row, not the row number; MergeMag adds 8
            // and 12 to it to rewrite offset and size.
            entries.Add(new MagEntry { Key = key, RowPosition = position, Offset = start, Size = length, Digest = digest });
        }
        List<MagEntry> sorted = new List<MagEntry>(entries);
        sorted.Sort((x, y) => x.Offset.CompareTo(y.Offset));
        // Neighbours sorted by offset must not overlap. For example, an entry at 100 with size 10
        // spans 100–113, so one at 112 is rejected. The only exception is a row that repeats
        // exactly the same offset, size and key.
        for (int index = 1; index < sorted.Count; index++)
        {
            MagEntry previous = sorted[index - 1];
            MagEntry current = sorted[index];
            if (current.Offset < previous.Offset + previous.Size + 4)
            {
                if (current.Offset != previous.Offset || current.Size != previous.Size || current.Key != previous.Key)
                {
                    throw MagError(name, "자료 영역이 겹칩니다.");
                }
            }
        }
        return entries;
    }

    /// <summary>
    /// Reads a little-endian int32 length, as BinaryReader always does, then exactly that many
    /// bytes. Negative, over 16 MiB or truncated blocks raise InvalidDataException.
    /// </summary>
    private static byte[] Sized(BinaryReader reader)
    {
        int length = reader.ReadInt32();
        if (length < 0 || length > 16777216)
        {
            throw new InvalidDataException();
        }
        byte[] data = reader.ReadBytes(length);
        if (data.Length != length)
        {
            throw new InvalidDataException();
        }
        return data;
    }

    /// <summary>
    /// Reads a count-prefixed list of raw 32-byte SHA-256 values and returns them in Hash's hex
    /// format. The count is capped at 1000.
    /// </summary>
    private static string[] Hashes(BinaryReader reader)
    {
        int count = reader.ReadInt32();
        if (count < 0 || count > 1000)
        {
            throw new InvalidDataException();
        }
        string[] hashes = new string[count];
        for (int index = 0; index < count; index++)
        {
            byte[] raw = reader.ReadBytes(32);
            if (raw.Length != 32)
            {
                throw new InvalidDataException();
            }
            hashes[index] = BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
        }
        return hashes;
    }

    /// <summary>
    /// Loads the embedded rules resource for an archive, checked against spec.Rules. Layout: a
    /// fixed uint32 marker; an anchor count and (key, digest) pairs; a rule count and, for each
    /// rule, key, before digest, after digest, a clean hash list and a changed hash list. Every
    /// field is little-endian.
    /// </summary>
    private static List<MagRule> Rules(Spec spec, out Dictionary<int, string> anchors)
    {
        byte[] data = Payload("Rules." + spec.Name.Replace('/', '.'), spec.Rules);
        using (BinaryReader reader = new BinaryReader(new MemoryStream(data)))
        {
            if (reader.ReadUInt32() != 844254529u)
            {
                throw new InvalidDataException();
            }
            int count = reader.ReadInt32();
            if (count < 0 || count > 65535)
            {
                throw new InvalidDataException();
            }
            anchors = new Dictionary<int, string>();
            for (int index = 0; index < count; index++)
            {
                // Dictionary.Add throws on a repeated anchor key, so a rules file with duplicate
                // anchors is rejected.
                anchors.Add(reader.ReadInt32(), Digest(reader));
            }
            count = reader.ReadInt32();
            if (count < 0 || count > 65535)
            {
                throw new InvalidDataException();
            }
            List<MagRule> rules = new List<MagRule>();
            for (int index = 0; index < count; index++)
            {
                rules.Add(new MagRule { Key = reader.ReadInt32(), BeforeHash = Digest(reader), AfterHash = Digest(reader), Clean = Hashes(reader), Changed = Hashes(reader) });
            }
            // Trailing bytes after the last rule are treated as corruption.
            if (reader.BaseStream.Position != reader.BaseStream.Length)
            {
                throw new InvalidDataException();
            }
            return rules;
        }
    }

    /// <summary>
    /// Copies an entry's content without its two leading marker bytes.
    /// </summary>
    private static byte[] EntryBytes(byte[] source, MagEntry entry)
    {
        byte[] content = new byte[entry.Size];
        Buffer.BlockCopy(source, entry.Offset + 2, content, 0, entry.Size);
        return content;
    }

    /// <summary>
    /// Computes the new bytes for one archive. Every ruled entry is checked against its known clean
    /// and changed hashes. Each ruled entry is then moved to its patched hash (apply) or its clean
    /// hash (restore), the latter by delta or from the backup archive. Replaced contents are
    /// appended and their table rows repointed, leaving the rest of the archive as it was. Returns
    /// before itself when no entry changes.
    /// </summary>
    private static byte[] MergeMag(Spec spec, byte[] before, bool restore, bool alreadyPatched, bool known, byte[] backup)
    {
        List<MagEntry> entries = ParseMag(before, spec.Name);
        Dictionary<int, string> anchors;
        List<MagRule> rules = Rules(spec, out anchors);
        // Anchored means at least one entry matches an anchor key and digest. This lets an archive
        // whose whole-file hash is unknown, for example with other entries updated, still be
        // handled.
        bool anchored = false;
        foreach (MagEntry entry in entries)
        {
            string anchor;
            if (anchors.TryGetValue(entry.Key, out anchor) && anchor == entry.Digest)
            {
                anchored = true;
                break;
            }
        }
        Dictionary<int, byte[]> backupEntries = new Dictionary<int, byte[]>();
        if (backup != null)
        {
            // Backup contents are indexed by key; duplicate keys hold identical content, as
            // ParseMag guarantees, so the overwrite is harmless.
            foreach (MagEntry entry in ParseMag(backup, spec.Name))
            {
                backupEntries[entry.Key] = EntryBytes(backup, entry);
            }
        }
        if (!known && !anchored)
        {
            throw MagError(spec.Name, "지원하는 자료인지 확인할 수 없습니다.");
        }
        // Applying to an archive with an unknown whole-file hash while wa32.exe already has its
        // patched hash: entries are still validated but none are replaced.
        bool keepAsIs = !restore && alreadyPatched && !known;
        Dictionary<int, byte[]> replacements = new Dictionary<int, byte[]>();
        foreach (MagRule rule in rules)
        {
            bool found = false;
            // Every table row with the rule's key is visited, so duplicate rows are each checked.
            foreach (MagEntry entry in entries)
            {
                if (entry.Key != rule.Key)
                {
                    continue;
                }
                found = true;
                bool isClean = Array.IndexOf(rule.Clean, entry.Digest) >= 0;
                bool isChanged = Array.IndexOf(rule.Changed, entry.Digest) >= 0;
                // An entry in neither list has been changed to something the rules do not
                // describe, so the whole run stops.
                if (!isClean && !isChanged)
                {
                    throw MagError(spec.Name, "패치 항목이 이후에 수정되어 자동 처리를 중단했습니다.");
                }
                if (keepAsIs)
                {
                    continue;
                }
                // When applying, a clean entry whose rule has equal before and after hashes needs
                // no change.
                if (!restore && isClean && rule.BeforeHash == rule.AfterHash)
                {
                    continue;
                }
                // When restoring, clean entries are left alone unless a backup exists and the
                // entry's digest equals the rule's after hash. In that case the backup copy is
                // used.
                if (restore && isClean && (backup == null || entry.Digest != rule.AfterHash))
                {
                    continue;
                }
                byte[] content;
                // Backup content must itself be on the rule's clean list before it is allowed back
                // into the archive.
                if (restore && backup != null)
                {
                    if (!backupEntries.TryGetValue(rule.Key, out content) || Array.IndexOf(rule.Clean, Hash(content)) < 0)
                    {
                        throw MagError(spec.Name, "복원 백업의 패치 항목이 일치하지 않습니다.");
                    }
                }
                else
                {
                    // Otherwise the content is derived by delta from the current entry. DeltaTo
                    // returns the input unchanged when it already has the target hash.
                    content = DeltaTo(spec, EntryBytes(before, entry), restore ? rule.BeforeHash : rule.AfterHash);
                }
                // Only content that actually differs is queued, so already-correct entries produce
                // no replacement.
                if (entry.Digest != Hash(content))
                {
                    replacements[entry.Key] = content;
                }
            }
            // A missing key is fatal only when applying a rule that really changes content;
            // restore tolerates it.
            if (!restore && !found && rule.BeforeHash != rule.AfterHash)
            {
                throw MagError(spec.Name, "패치에 필요한 항목이 없습니다.");
            }
        }
        // Returning the same array makes Apply see equal hashes and skip writing this file.
        if (replacements.Count == 0)
        {
            return before;
        }
        byte[] result;
        using (MemoryStream output = new MemoryStream())
        {
            // The output starts as a full copy of the archive, so unchanged entries keep their
            // offsets. Old contents of replaced entries stay in place, unreferenced.
            output.Write(before, 0, before.Length);
            Dictionary<int, int> positions = new Dictionary<int, int>();
            foreach (MagEntry entry in entries)
            {
                byte[] content;
                // Each replaced key is appended once, framed by the same markers ParseMag expects;
                // positions records where its leading marker landed.
                if (replacements.TryGetValue(entry.Key, out content) && !positions.ContainsKey(entry.Key))
                {
                    positions[entry.Key] = (int)output.Position;
                    output.WriteByte(115);
                    output.WriteByte(77);
                    output.Write(content, 0, content.Length);
                    output.WriteByte(101);
                    output.WriteByte(77);
                }
            }
            // Appending only grows the archive, so the 16 MiB limit shared with Read is rechecked
            // here.
            if (output.Length > 16777216L)
            {
                throw MagError(spec.Name, "처리 후 자료 크기가 제한을 초과합니다.");
            }
            result = output.ToArray();
            // Every row with a replaced key, duplicates included, is pointed at the single
            // appended copy. For example, a 1000-byte archive with one 50-byte replacement gets
            // the new block at 1000–1053, and its row is set to offset 1000, size 50.
            foreach (MagEntry entry in entries)
            {
                if (positions.ContainsKey(entry.Key))
                {
                    Put32(result, entry.RowPosition + 8, positions[entry.Key]);
                    Put32(result, entry.RowPosition + 12, replacements[entry.Key].Length);
                }
            }
        }
        // The rebuilt archive is parsed again, so framing, ranges and overlaps are checked before
        // it can be written.
        ParseMag(result, spec.Name);
        return result;
    }

    /// <summary>
    /// Reads one raw 32-byte SHA-256 and returns it in Hash's hex format; a short read raises
    /// InvalidDataException.
    /// </summary>
    private static string Digest(BinaryReader reader)
    {
        byte[] raw = reader.ReadBytes(32);
        if (raw.Length != 32)
        {
            throw new InvalidDataException();
        }
        return BitConverter.ToString(raw).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>
    /// Turns input into the bytes whose hash is target using the spec's embedded routes. Each route
    /// maps one exact source hash to one exact target hash. If no route matches the pair, the state
    /// is reported as unsupported and nothing is written.
    /// </summary>
    private static byte[] DeltaTo(Spec spec, byte[] input, string target)
    {
        if (input == null || target == null)
        {
            throw new InvalidDataException();
        }
        string source = Hash(input);
        // Input that already has the target hash is returned as is, without loading routes.
        if (source == target)
        {
            return input;
        }
        List<Route> routes;
        // The route table is parsed once per spec name and cached for the life of the process, so
        // repeated runs in the window reuse it.
        if (!RouteCache.TryGetValue(spec.Name, out routes))
        {
            string resource = "Delta." + spec.Name.Replace('/', '.');
            // The resource's expected hash comes from DeltaHashes, keyed by the same dotted
            // resource name.
            using (BinaryReader reader = new BinaryReader(new MemoryStream(Payload(resource, DeltaHashes[resource]))))
            {
                if (reader.ReadUInt32() != 827081793u)
                {
                    throw new InvalidDataException();
                }
                int count = reader.ReadInt32();
                if (count < 0 || count > 50000)
                {
                    throw new InvalidDataException();
                }
                routes = new List<Route>();
                for (int index = 0; index < count; index++)
                {
                    // Each route is a source hash, a target hash and a length-prefixed plan.
                    routes.Add(new Route { Source = Digest(reader), Target = Digest(reader), Plan = Sized(reader) });
                }
                if (reader.BaseStream.Position != reader.BaseStream.Length)
                {
                    throw new InvalidDataException();
                }
            }
            RouteCache[spec.Name] = routes;
        }
        foreach (Route route in routes)
        {
            if (route.Source == source && route.Target == target)
            {
                return ApplyDelta(input, route.Plan, target);
            }
        }
        throw new InvalidOperationException("지원하지 않는 변경 상태입니다: " + spec.Name + "\r\n파일을 덮어쓰지 않았습니다.");
    }

    /// <summary>
    /// Rebuilds a file from source and a plan: a fixed uint32 marker, the output length and an
    /// operation count. Operation 0 copies (start, size) bytes from source, and operation 1 appends
    /// a length-prefixed literal. For example, source "ABCDEFGH" with copy(2, 3) then literal "xy"
    /// gives "CDExy", length 5.
    /// </summary>
    private static byte[] ApplyDelta(byte[] source, byte[] plan, string target)
    {
        using (BinaryReader reader = new BinaryReader(new MemoryStream(plan)))
        using (MemoryStream output = new MemoryStream())
        {
            if (reader.ReadUInt32() != 827343937u)
            {
                throw new InvalidDataException();
            }
            int length = reader.ReadInt32();
            int count = reader.ReadInt32();
            if (length < 0 || length > 16777216 || count < 0 || count > 2000000)
            {
                throw new InvalidDataException();
            }
            for (int index = 0; index < count; index++)
            {
                int operation = reader.ReadByte();
                if (operation == 0)
                {
                    int start = reader.ReadInt32();
                    int size = reader.ReadInt32();
                    // Copies must lie inside source, and no operation may push output past the
                    // declared length; long arithmetic stops start + size from wrapping.
                    if (start < 0 || size < 0 || (long)start + size > source.Length || output.Length + size > length)
                    {
                        throw new InvalidDataException();
                    }
                    output.Write(source, start, size);
                }
                else if (operation == 1)
                {
                    byte[] literal = Sized(reader);
                    if (output.Length + literal.Length > length)
                    {
                        throw new InvalidDataException();
                    }
                    output.Write(literal, 0, literal.Length);
                }
                else
                {
                    throw new InvalidDataException();
                }
            }
            // The plan must be consumed exactly and fill exactly the declared length.
            if (reader.BaseStream.Position != reader.BaseStream.Length || output.Length != length)
            {
                throw new InvalidDataException();
            }
            byte[] result = output.ToArray();
            // The final hash check is what makes a route trustworthy, whatever the plan contained.
            if (Hash(result) != target)
            {
                throw new InvalidDataException();
            }
            return result;
        }
    }

    /// <summary>
    /// Loads and checks the backup folder, returning spec name to bytes (null for an absent DLL),
    /// or null when there is no backup folder. Any mismatch throws, so a partial or altered backup
    /// is never used for restore or silently replaced.
    /// </summary>
    private static Dictionary<string, byte[]> ReadBackup(string folder)
    {
        string backupFolder = Path.Combine(folder, BackupName);
        CheckPath(backupFolder);
        if (!Directory.Exists(backupFolder))
        {
            return null;
        }
        string manifest = Path.Combine(backupFolder, "manifest.tsv");
        CheckPath(manifest);
        // A missing or oversized manifest means the backup is incomplete; the message asks the
        // user to keep the folder.
        if (!File.Exists(manifest) || new FileInfo(manifest).Length > 65536L)
        {
            throw new InvalidOperationException("복원 백업이 불완전합니다. 백업 폴더를 보존한 채 확인이 필요합니다.");
        }
        string[] lines = File.ReadAllLines(manifest);
        // The manifest must have one header line and then exactly one line per spec.
        if (lines.Length != Files.Length + 1 || lines[0] != "DravoVia local backup v1.05")
        {
            throw new InvalidDataException();
        }
        Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
        for (int index = 0; index < Files.Length; index++)
        {
            Spec spec = Files[index];
            string[] fields = lines[index + 1].Split('\t');
            // Each line must be "name<TAB>hash" in Files order, with the name matching that row.
            if (fields.Length != 2 || fields[0] != spec.Name)
            {
                throw new InvalidDataException();
            }
            string filePath = Path.Combine(backupFolder, spec.Name.Replace('/', Path.DirectorySeparatorChar));
            CheckPath(filePath);
            byte[] data = null;
            // Files listed by hash are read and must match that hash. "absent" is accepted only
            // for the DLL, whose clean state is no file.
            if (fields[1] != "absent")
            {
                using (FileStream stream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    data = Read(stream);
                }
                if (Hash(data) != fields[1])
                {
                    throw new InvalidDataException();
                }
            }
            else if (spec.Name != "DravoViaBetaTools.dll")
            {
                throw new InvalidDataException();
            }
            // For whole-file rows the backup must be exactly the original: no file when Original
            // is null, otherwise bytes with the Original hash.
            if (spec.Rules == null)
            {
                if ((spec.Original == null && data != null) || (spec.Original != null && (data == null || Hash(data) != spec.Original)))
                {
                    throw new InvalidDataException();
                }
            }
            if (spec.Rules != null)
            {
                // Archive backups are only checked for valid structure here; MergeMag validates
                // their entries against the rules during restore.
                ParseMag(data, spec.Name);
            }
            result.Add(spec.Name, data);
        }
        return result;
    }

    /// <summary>
    /// Writes the first backup from each item's Clean image, and does nothing if one already
    /// exists. Files and manifest go to a uniquely named pending folder, which is then renamed. The
    /// backup folder therefore only ever appears complete.
    /// </summary>
    private static void SaveBackup(string folder, List<Item> items, Dictionary<string, byte[]> existing)
    {
        if (existing != null)
        {
            return;
        }
        string backupFolder = Path.Combine(folder, BackupName);
        string pendingFolder = Path.Combine(folder, BackupName + "-pending-" + Guid.NewGuid().ToString("N"));
        CheckPath(backupFolder);
        CheckPath(pendingFolder);
        Directory.CreateDirectory(pendingFolder);
        List<string> lines = new List<string>();
        lines.Add("DravoVia local backup v1.05");
        for (int index = 0; index < Files.Length; index++)
        {
            // items[index] lines up with Files[index] because Apply adds exactly one item per spec
            // in order.
            byte[] clean = items[index].Clean;
            string name = Files[index].Name;
            lines.Add(name + "\t" + (clean == null ? "absent" : Hash(clean)));
            if (clean != null)
            {
                string filePath = Path.Combine(pendingFolder, name.Replace('/', Path.DirectorySeparatorChar));
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                using (FileStream stream = new FileStream(filePath, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                {
                    // Each backup file goes through Write, so it is verified by re-reading.
                    Write(stream, clean);
                }
            }
        }
        File.WriteAllLines(Path.Combine(pendingFolder, "manifest.tsv"), lines.ToArray(), new UTF8Encoding(false));
        // The rename fails if a folder with the backup name already exists, and the pending folder
        // is then left in place.
        Directory.Move(pendingFolder, backupFolder);
        // Re-reading the finished backup verifies it with the same checks restore will use; the
        // returned data is discarded.
        ReadBackup(folder);
    }

    /// <summary>
    /// Parsed delta routes per spec name, filled lazily by DeltaTo.
    /// </summary>
    private static readonly Dictionary<string, List<Route>> RouteCache = new Dictionary<string, List<Route>>();

    /// <summary>
    /// The patched file set. Arguments are name, original hash, patched hash, accepted hashes,
    /// baseline hash and rules hash. The wa32.exe row must stay first, and this order is also the
    /// manifest order.
    /// </summary>
    private static readonly Spec[] Files = new Spec[]
    {
        new Spec("wa32.exe", "e1bb810fcbbd74fca716066b7568b0da7b6f64195875f83f069c69387279b7f8", "e88cc77319bbdb364532164fcca442a034a6162f53d68b1ed13b54e932ff9ef4", new string[] { "76173b056ed57c0677eae8d8bc3b8e5992eebcfc252ef0b9aab891caa4e4fa56", "765e35c2b10bbceab07a05f61e4bab074ab127666dfd3a1eff8849245ec85c36", "a14e9f88dea7bc5285f394cfacf3209b77d18dc965fc4c34ae7882a2911105bd", "c1955e0023c2a691cd345db46522e243dcd5f1b18cfb95cb07b2745c4bf1dd1e", "e1bb810fcbbd74fca716066b7568b0da7b6f64195875f83f069c69387279b7f8", "e88cc77319bbdb364532164fcca442a034a6162f53d68b1ed13b54e932ff9ef4" }, null, null),
        new Spec("DravoViaBetaTools.dll", null, "05414476a57e669050ddb3a3eff6c19bd74d3712f49330626179bb1b6cd70819", new string[] { "05414476a57e669050ddb3a3eff6c19bd74d3712f49330626179bb1b6cd70819", "2b1742f8745b9772d3c603270afe7cc80de6e13d82f2790f3bdbf8c5124105d3", "4be7761306d7dec1f1d6094ede2e9340d70877d559f16b889423ae1087c5416f", "4f84e2358ad9d5d304935446179032912188a0f73cc8e6baea4d3bf62cdb5653", "662bb2d08dd6a3abacde5c1160dc80d9e145454b65f15f47599fd0b568691c52", "71325895c37890ab083072e7ec3bf2566dc76cf1e73d3ef141f5541329de91b5", "7f7bfae8d415be1474d55bbf11fd9c5e71f159e30a916a984040ebe93e59b480", "a92a0ab088cd02c47546526eedd5e127c7be88e3c88f5b521df6efa0f9ca3a73", "afa156df4dd362d2487e33e88757f537e3f8dc85055ae69d59ad2b7e37472669", "d5553a087f9c8bf6642ee7167e20bbe3e492b40767f9c63fc65e35538163353a", "dc54010ce436c89e6729d05726fb7dd31fbedca9738adc04753930a73d349980", "e9df2b7536afe4429855d2e8961e8a6b333915affc70f8e2ee24c3bd16cba9f6", "f7d228afa1a1d3231a8169f42aa244b2938a1d708b2f2c4d67434b3c5c1ddc08" }, null, null),
        new Spec("DravoViaLogin.exe", "04b942f82d02a90496a63d27edf251f528bef286e679c9be2c419d973aa04b76", "4378c71bc60192e24ef7e7fed63c93d4fb700d8a246d8888b40b2861a1d40752", new string[] { "04b942f82d02a90496a63d27edf251f528bef286e679c9be2c419d973aa04b76", "4378c71bc60192e24ef7e7fed63c93d4fb700d8a246d8888b40b2861a1d40752", "6b505be215eebefbf850616f1789a9f31fbfb840786d655d4fe310bc0e4f2da7" }, null, null),
        new Spec("mag/cd050000.dat", "636b5e210dfc7ebafa04ea0b7827f7e7839dbd3d19f2e8a87d147650a9152691", "ed9b3539b0ac597a53d838f1dc20c12872fcbc00aaaa28b1ead23551412f5d06", new string[] { "636b5e210dfc7ebafa04ea0b7827f7e7839dbd3d19f2e8a87d147650a9152691", "80aeb4771d69dbb425c57f25af46ed2b41659924ad3623da1b645e40701e1f77", "ed9b3539b0ac597a53d838f1dc20c12872fcbc00aaaa28b1ead23551412f5d06" }, "80aeb4771d69dbb425c57f25af46ed2b41659924ad3623da1b645e40701e1f77", "336a68ce215d551f7bdd837b6b1e8b860d132553f21688cc1bc3fbb690292b2d"),
        new Spec("mag/cd050001.dat", "3fdbb1985f2cd26786431b529ecc208e339d5abbbdf37e2fe82aebde92d4f78a", "173a97b88e1a7d0e9c7a7c1d39e21d1f0eac0cdc73d09a51cd59d1b48b824034", new string[] { "173a97b88e1a7d0e9c7a7c1d39e21d1f0eac0cdc73d09a51cd59d1b48b824034", "3fdbb1985f2cd26786431b529ecc208e339d5abbbdf37e2fe82aebde92d4f78a", "7b44aba03c10110ef48b01c5d656e4d05d11440c582b1695880d713a9d366bf6" }, "7b44aba03c10110ef48b01c5d656e4d05d11440c582b1695880d713a9d366bf6", "543aab51f45f597330be4cb0209cc2e20983b99e7d25a5718e33b3bec4a6666d"),
        new Spec("mag/cd050004.dat", "d3547451f356304ce9222f26a73765d139648e59e04158117fc94afd10805cb5", "9007602b298af97ee6cce2bf17795e9ed003fe7f7d9f78f546e900683bbda6aa", new string[] { "01818b7ff863672ea911a8813de85e53b2306db2005e67b995b23ac3d7956129", "2720463430e8c945283e03b034eee1bbd38e9e30a821cf71e9263c5e6db2dfe1", "9007602b298af97ee6cce2bf17795e9ed003fe7f7d9f78f546e900683bbda6aa", "d3547451f356304ce9222f26a73765d139648e59e04158117fc94afd10805cb5" }, "2720463430e8c945283e03b034eee1bbd38e9e30a821cf71e9263c5e6db2dfe1", "a8cb2a280e57c28688d8dc15d644a8f2f7852bc866a91804d48074bebe8e5252"),
        new Spec("mag/cd050005.dat", "edd83f4b753f69d17c610de6ee8cf90c82d977b72df43a1a3dd3c76bfc1a7a86", "3cc4ebbed929f9b1e1f38c3250e8e076862c3d82a64583e036c440236e054fff", new string[] { "3cc4ebbed929f9b1e1f38c3250e8e076862c3d82a64583e036c440236e054fff", "a1cfc784ffb9ff0a46f1f64688ddd314d6948d6eaeb790ec23d066c1cdf08d1c", "cf934e6b2958c55093e1301975484d0f5b0fb5d8995ed50cf9dca59e666afe5d", "edd83f4b753f69d17c610de6ee8cf90c82d977b72df43a1a3dd3c76bfc1a7a86" }, "a1cfc784ffb9ff0a46f1f64688ddd314d6948d6eaeb790ec23d066c1cdf08d1c", "64d492f997bd6151c4a2ec368fd2d656b4ea152d8cffc21a004ebae1e26dba70"),
        new Spec("mag/cd050006.dat", "a665f02725b884d7cd6cedf74b20aad9050c23e93286eb529867d83b6f7fc6fb", "ea904eb253e5f468b106c0d4e83d1c6131529b534ea67d594569593da0df039b", new string[] { "7db60a3a439ecfa71ca23fb55113c0cc9bc7f292876b1a83d720a0d9a97fb0b9", "94b55e8759893bdf7eed276fe8dbb910e75afa368ca7fe07336199f68cc3f149", "a665f02725b884d7cd6cedf74b20aad9050c23e93286eb529867d83b6f7fc6fb", "bb2cc3611784acfa24365649599934294d673578145615c7c105957b589996d8", "bd30fd017de4af497661ed55f9cdede96c7ec60bee5fad373f23cc16d5637a40", "ea904eb253e5f468b106c0d4e83d1c6131529b534ea67d594569593da0df039b", "f34a5a29c18f98924852a9f5bceaa69923a6ce2b3d2dcbaf80e5a09182c61b25" }, "f34a5a29c18f98924852a9f5bceaa69923a6ce2b3d2dcbaf80e5a09182c61b25", "dd3044d8b23f49dc8efd9e61efadafcfda427d0d17320c752befdec365980a49"),
        new Spec("mag/cd050007.dat", "5e949fe1ea09164ae243228a97447e7242a35bb0c5e225cd580a322d71248f0a", "c70b50957a972516c7100bdc14f6bfd624ae1e0de3680c462484fca2c0935bf9", new string[] { "267eeb162ee522e8408228f1295c28d2af36a86e2481781db5f39d58df3ef120", "2fea202180c3270ff5e763e252d5bfe5ac266d8751a172813edf26fcc5813b11", "3d0cdab4229d3fa59f82da45d55d549889976c56f021d85830cf4ed265c127ed", "42a0ff235757afdf9b9e23fa8d95a00eb5193e1110c63b9d5f69cf671122856d", "5e949fe1ea09164ae243228a97447e7242a35bb0c5e225cd580a322d71248f0a", "7aee689fd775120900bf4f4a74aa9d0e587af65a2a520f9b5a7576a1520cb679", "c70b50957a972516c7100bdc14f6bfd624ae1e0de3680c462484fca2c0935bf9", "cb8ebae83fda051da950b85e8685b08a9f66ecf86616bd5ffcd1216e1b5184a4" }, "3d0cdab4229d3fa59f82da45d55d549889976c56f021d85830cf4ed265c127ed", "1f50609331220f8a9edd62ab962fe0af64d035901a640a558eb8c8dffa43b353"),
        new Spec("mag/cd060000.dat", "b6902bf96327fedd67f622fbb680fee671b5cb096af481fff27c716bdba25276", "eede34379117007d34dba41d2d867d5c8d9c696159abbc0c1f49971f6070e37d", new string[] { "466627ab38bdb8a8bd7275403b8f1645957611a007770440210364ee131ad01c", "6a9fd237bf84f971532e652a1e789cccad88ecaeab5f786c981912f260e506b5", "851df6bd18293b763d3e22dc4774383fc0e3a6a822058d49b04723bf2f8453f5", "b6902bf96327fedd67f622fbb680fee671b5cb096af481fff27c716bdba25276", "c7c878b6e32cae43cf9300abb2c6f44d4d282c3ad816436233a68577ad63735e", "eede34379117007d34dba41d2d867d5c8d9c696159abbc0c1f49971f6070e37d" }, "b6902bf96327fedd67f622fbb680fee671b5cb096af481fff27c716bdba25276", "3812f78f81182b32b5cfbf2c0134ac5f844b976436215f50847965de4ea0e44b"),
        new Spec("mag/cd060001.dat", "c93922c7f991b508965673667596aba1a247cd19626633c3b8177ad695b4290e", "9047d15e7769cb9850caeba291d548ac273ac206ee84043ac4b7f1401bcdaf06", new string[] { "26743e3654ff44db38c288a3d2e2d8542c72204e26e283ae01009dc377f21dae", "39782f850a8760e5a2b5bae78343dd0cb0d3591ede08a86c39364d68584f7da1", "809e2d96f41568e972d9cde9dc24f5c7d7de7f6dad6c50f64d7ad6a8c89d2056", "9047d15e7769cb9850caeba291d548ac273ac206ee84043ac4b7f1401bcdaf06", "a6cf8b86573a75b43c189205024c25dc4c6ad44ff7dea56e49d3a05a5f657959", "c93922c7f991b508965673667596aba1a247cd19626633c3b8177ad695b4290e" }, "c93922c7f991b508965673667596aba1a247cd19626633c3b8177ad695b4290e", "aab7f7d433bb63e4e812e2cecb99054e1d06bad9d0851830704473aef1d01f49"),
        new Spec("mag/cd060002.dat", "c8a3135fe8197e7fc3e2df16cd0265d691e658dd2f3709c293fda03f4284d295", "79dfcc6d1caf06f0552e9024865299d7dd34293b79bcda6cf991444bf95f153c", new string[] { "79dfcc6d1caf06f0552e9024865299d7dd34293b79bcda6cf991444bf95f153c", "81df02e91cb3ace33694b25ab83834a5dd347208dd87aeb7d6b86a37ae48653a", "a6cfbca9e2d38b9a04aa4b55bd0ca3a5efe8b03ba3b230d33deac8b557f43d1a", "c8a3135fe8197e7fc3e2df16cd0265d691e658dd2f3709c293fda03f4284d295", "d9a6c9e8e2d3a7dbc4ed9beea08bc1889b4b21bc2d2405ba6a25796e78a10586", "fab902d387beb9c47782f5d4bc5d872151d3ad408a0d89cbc5b516b40370d64d" }, "c8a3135fe8197e7fc3e2df16cd0265d691e658dd2f3709c293fda03f4284d295", "e646d396e09d3878caf21dd6c4bc72827071761c7da06801a1c8dba399903f04"),
        new Spec("mag/cd060003.dat", "ead2a5433e25f32a86db75754b6f792f639a4d931ec7fa78c2d2272258b98063", "67cc4f19a66d63f732c58fdffb4c9efd81946596cd9e6a64ae869c8fa69c4996", new string[] { "67cc4f19a66d63f732c58fdffb4c9efd81946596cd9e6a64ae869c8fa69c4996", "6ca4b5846cc477b2eca1c36d863304ee630f9131e72f9bd46655e1379d1a4e89", "a7ab222f0c75a6ac01a169e53dbe0a79b4e2b63c5ab1a4a0b5649298ee7f31fc", "bb62b4ef695ee767f192ebcf9c51b8f4135127d5e04fd878f04ad85a39c1eac2", "d08482a6e73346c12e40817507f53b0f2dd7564799933b23d8e682c9aa022a29", "ead2a5433e25f32a86db75754b6f792f639a4d931ec7fa78c2d2272258b98063" }, "ead2a5433e25f32a86db75754b6f792f639a4d931ec7fa78c2d2272258b98063", "604b92da3b1c18e9d9cbf197789b48cf2bd2df1e1f754b4688ba5b10b3c550c1"),
        new Spec("mag/cd0b0000.dat", "a92021a83647920ce07d87b82365e1f1acb866f0de60447922e5211b032b857c", "cfb1206cb440be94520837a190b8b33c984ea1338011aac5559a1d306e5bbec1", new string[] { "17d01c371e77f60af8f84882991ecb2df22c0e24187d617127c6a514e16529ff", "25aaf01d37df3e85fefd6c9621b1b75cfbbdaa60bde44fe5914a7e523ee4faa7", "3dd9f592a6d36f475971946fd0f71e54dd83e74ab11709981ab4119532961cbd", "45b29c6ce1f529851e505007565e8ca1e22b7532e38e600276328ffd830dee61", "a37de94d04aeccccc1941c3c4fa53ad3a90cf9d0e378ceb933b3fe8f9544ce7b", "a8cee0bcb49b114cb0b935978685e396ac6421b1539d52708c182eb63ee810a8", "a92021a83647920ce07d87b82365e1f1acb866f0de60447922e5211b032b857c", "c77f6250cc0feff1d89f722988268dcf38c883815d74949172492b25c8336a39", "cfb1206cb440be94520837a190b8b33c984ea1338011aac5559a1d306e5bbec1", "d019fbd8dba13b96cfc96c988b3afa4ed451fc7e2d2c333d109ccb1aa736c4a3", "dce71dff4e6676ba37b10a7e0b8627c808a92d43d2e9ea6e14fa0e0ad0b2f629" }, "a92021a83647920ce07d87b82365e1f1acb866f0de60447922e5211b032b857c", "cfd515fc746d8eecd5d2474fc9aaa82baedb56f7e15f225522e033766bbe52ca"),
        new Spec("mag/cd0c0000.dat", "abbcfc7d557e1b8907732312a91bd8a9d849942c557c3c97c2dfa573266877b1", "13f6918325fdc688f522a45ed444ed57520331b902b95e9d020ddf8e0990bb14", new string[] { "13f6918325fdc688f522a45ed444ed57520331b902b95e9d020ddf8e0990bb14", "2f3577f6ae1691f75e4dd9b4ba315b51d4088ec7cc3468a0f25b690ffe53536b", "315980899cf93c30d148dc90e79c964c2cb717c5283142b99a3418348110eeef", "36c2b1d66588039393d738d56fdb3e899ae0b53e4504abb9087b5d452879be13", "3e6cacfea55d50f3be5d6c0bb0a3e9711caab58912a134847c8469049a40dd36", "6af4754f9ed685525a0e4a154018d2e75edc5faafc6b1aa1da3c85d08fa674c1", "73d9bd2e854ec5dff3aa9d9f93fa09e302105dcb2939a7acee966e34a10caeb6", "78bd2ff7e874bbbfd2146c006d09e3e57a3b26e0a8f073f482689c788ee3e960", "88953b2dd350bf81616a56cf8f0b8f2eae390b9c64f722b72303a8bd8c1223dc", "99d08d694d33f3bd1a26c6e0593c845d77f64a334cba7a38fc116f01d15631a0", "a3ac3f1ceb43c65c4c9ceeb57edbc7859e37be1d2a8beb1e905431a1381cde9a", "abbcfc7d557e1b8907732312a91bd8a9d849942c557c3c97c2dfa573266877b1", "b8bbe9696f559eb56de82d33fa4f00676b7a2d9b1747769b3c37264d1705f39e", "fe903efa173540acd05e28989fce837bce9aa0d57b5672d08a5d01d51f37c38f", "ff2bb36612d866b37380cba9a3d089aea4d1bee3b57af7a6b264d9c85794060e" }, "36c2b1d66588039393d738d56fdb3e899ae0b53e4504abb9087b5d452879be13", "3895e7a8a4c7022a04cc35f4d17eaa60d633ce8899f170058d47034d42cb4b3d")
    };

    /// <summary>
    /// Expected SHA-256 of each decompressed delta resource, keyed by resource name.
    /// </summary>
    private static readonly Dictionary<string, string> DeltaHashes = new Dictionary<string, string>
    {
        { "Delta.wa32.exe", "93f83c55cfbb902c865cd499ea806866ecc15d7e7a8e3c2a3310235678693b33" },
        { "Delta.DravoViaLogin.exe", "848b6070b3ad766a9a43283522da4b9a4104d198c84bcf72c9a29ef81f06fd75" },
        { "Delta.mag.cd050000.dat", "de17a125da3b209108d676ef33fc8482cab7fc2c6899466e061338b3fe8d4d63" },
        { "Delta.mag.cd050001.dat", "b53208058f5e1bf46dc218e5abe8ab130900f07df5c31d72a33f16a546d80985" },
        { "Delta.mag.cd050004.dat", "2391accf3c8d5ee674be62b79c57928e5a13545520698497f9dcc3ae7a213c89" },
        { "Delta.mag.cd050005.dat", "e9052295cbeba58204a269893e9bfb1986eae8deedaf57697c4fdb3042586d2e" },
        { "Delta.mag.cd050006.dat", "94e04c8741dbe5fab662a57160f753cfa4fb80a021a823ef2d156674ce04ff97" },
        { "Delta.mag.cd050007.dat", "4c6697638bfcd137901f3112e4bb2c0e9f6600de4d87cd348376d53c1162a344" },
        { "Delta.mag.cd060000.dat", "09b0bb4e930c94af08478f613f4da1dc4f9ef0de6fb6eadc819ebae2bd02e80e" },
        { "Delta.mag.cd060001.dat", "09b0bb4e930c94af08478f613f4da1dc4f9ef0de6fb6eadc819ebae2bd02e80e" },
        { "Delta.mag.cd060002.dat", "09b0bb4e930c94af08478f613f4da1dc4f9ef0de6fb6eadc819ebae2bd02e80e" },
        { "Delta.mag.cd060003.dat", "09b0bb4e930c94af08478f613f4da1dc4f9ef0de6fb6eadc819ebae2bd02e80e" },
        { "Delta.mag.cd0b0000.dat", "9ecf3e6269540bfa8b451c04855dc23b51c8a242517ebd2c718fbe8e605f913d" },
        { "Delta.mag.cd0c0000.dat", "ea8436218b351bca11ac041c692d195df8690d5b55af0f473addedfee82bc71f" }
    };

    /// <summary>
    /// One managed file: its relative path with forward slashes and the hashes that define its
    /// states.
    /// </summary>
    private sealed class Spec
    {
        internal string Name;
        /// <summary>
        /// Hash of the unpatched file; null means the clean state is no file.
        /// </summary>
        internal string Original;
        /// <summary>
        /// Hash of the patched file, or for the DLL, of the embedded replacement.
        /// </summary>
        internal string Patched;
        internal string Baseline;
        /// <summary>
        /// Hash of the embedded rules; when set, the file is handled as an archive by MergeMag.
        /// </summary>
        internal string Rules;
        /// <summary>
        /// Whole-file hashes accepted as a starting state.
        /// </summary>
        internal string[] Accepted;

        internal Spec(string name, string original, string patched, string[] accepted, string baseline, string rules)
        {
            Name = name;
            Original = original;
            Patched = patched;
            Accepted = accepted;
            Baseline = baseline;
            Rules = rules;
        }
    }

    /// <summary>
    /// Working state for one file during Apply, holding its exclusive handle from the read through
    /// the writes.
    /// </summary>
    private sealed class Item : IDisposable
    {
        internal string Path;
        /// <summary>
        /// Null when the file did not exist or after Dispose; rollback reopens a file when this is
        /// null.
        /// </summary>
        internal FileStream Stream;
        /// <summary>
        /// Contents at open time, or null when the file was absent; rollback writes these back.
        /// </summary>
        internal byte[] Before;
        /// <summary>
        /// Target contents; null means the file should not exist.
        /// </summary>
        internal byte[] After;
        /// <summary>
        /// Unpatched image used for the backup, computed only when applying.
        /// </summary>
        internal byte[] Clean;
        /// <summary>
        /// Set before the file is touched, so rollback covers partial writes.
        /// </summary>
        internal bool Changed;
        /// <summary>
        /// True when this run created the file, so rollback deletes it.
        /// </summary>
        internal bool Created;

        /// <summary>
        /// Opens an existing file for read-write with no sharing and reads it fully. If reading
        /// fails, the handle is closed before rethrowing so it cannot stay locked.
        /// </summary>
        internal Item(string path)
        {
            Path = path;
            if (File.Exists(path))
            {
                Stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
                try
                {
                    Before = Installer.Read(Stream);
                }
                catch
                {
                    Dispose();
                    throw;
                }
            }
        }

        /// <summary>
        /// Closes the handle once and clears it. Calling it twice is harmless, and the null it
        /// leaves tells later code to reopen.
        /// </summary>
        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Dispose();
                Stream = null;
            }
        }
    }

    /// <summary>
    /// One archive table row as parsed by ParseMag.
    /// </summary>
    private sealed class MagEntry
    {
        internal int Key;
        /// <summary>
        /// Byte position of the table row, not its ordinal.
        /// </summary>
        internal int RowPosition;
        /// <summary>
        /// Position of the leading marker; content starts two bytes later.
        /// </summary>
        internal int Offset;
        /// <summary>
        /// Content length, excluding the four marker bytes.
        /// </summary>
        internal int Size;
        internal string Digest;
    }

    /// <summary>
    /// What one archive key may hold and where it should go. Clean and Changed list the accepted
    /// digests, and BeforeHash and AfterHash are the restore and apply targets.
    /// </summary>
    private sealed class MagRule
    {
        internal int Key;
        internal string BeforeHash;
        internal string AfterHash;
        internal string[] Clean;
        internal string[] Changed;
    }

    /// <summary>
    /// One delta: a plan that turns bytes with the Source hash into bytes with the Target hash.
    /// </summary>
    private sealed class Route
    {
        internal string Source;
        internal string Target;
        internal byte[] Plan;
    }
}
