/*
 * Runs the built tool as a separate `dotnet` process, exactly as a user would, and checks its
 * console output and the files it leaves behind. Each test gets its own temporary folder through
 * the `_tmp` field, and `Dispose` deletes that folder afterwards. `WriteArchive` writes small
 * uncompressed archives by hand so that tests can feed the tool unusual entries.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using Xunit;

namespace CBJTool.Tests {
	public class CBJToolTests : IDisposable {
		/// <summary>
		/// xUnit builds a new instance for each test, so every test gets a fresh folder.
		/// </summary>
		private readonly string	_tmp = Directory.CreateTempSubdirectory("cbjtool").FullName;

		public void Dispose() {
			Directory.Delete(_tmp, true);
		}

		//--------------------------------------------------------------
		// 利用者と同じくビルド済みのプログラムを起動し、出力を返す
		//--------------------------------------------------------------
		private static string Run( params string[] args ) {
			ProcessStartInfo	psi = new ProcessStartInfo("dotnet") {
				RedirectStandardOutput = true,
				StandardOutputEncoding = Encoding.UTF8,
			};
			psi.ArgumentList.Add(typeof(CBJIO).Assembly.Location);
			foreach ( string a in args ) {
				psi.ArgumentList.Add(a);
			}
			using Process	p = Process.Start(psi);
			// Standard output must be read to the end before `WaitForExit`, or a full pipe buffer
			// could block both processes.
			string	output = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return output;
		}

		//--------------------------------------------------------------
		// 未圧縮の BFPK アーカイブを書く（LoadVolumeHeader の読む形式）
		//--------------------------------------------------------------
		private string WriteArchive( params (string name, string data)[] entries ) {
			string	fn = Path.Combine(_tmp, "test.packed");
			// The 12-byte header holds the magic, a zero int and the entry count. Each entry
			// record is 12 bytes plus its UTF-8 name. For example, "a.txt" and "sub/b.txt" give
			// 12+17+21=50, so their data starts at 50 and 55.
			int		offset = 12;
			foreach ( var e in entries ) {
				offset += 12 + Encoding.UTF8.GetByteCount(e.name);
			}
			using BinaryWriter	bw = new BinaryWriter(File.Create(fn));
			bw.Write(Encoding.ASCII.GetBytes("BFPK"));
			bw.Write(0);
			bw.Write((uint)entries.Length);
			foreach ( var e in entries ) {
				byte[]	name = Encoding.UTF8.GetBytes(e.name);
				bw.Write((uint)name.Length);
				bw.Write(name);
				// `Length` equals the byte count written below only because the data is ASCII.
				bw.Write((uint)e.data.Length);
				bw.Write((uint)offset);
				offset += e.data.Length;
			}
			foreach ( var e in entries ) {
				bw.Write(Encoding.ASCII.GetBytes(e.data));
			}
			return fn;
		}

		[Fact]
		public void BuildThenExtractGivesIdenticalFiles() {
			string	src = Path.Combine(_tmp, "src");
			Directory.CreateDirectory(Path.Combine(src, "sub"));
			byte[]	data = new byte[100000];
			new Random(1).NextBytes(data);
			File.WriteAllBytes(Path.Combine(src, "sub", "data.bin"), data);
			File.WriteAllText(Path.Combine(src, "日本語.txt"), "テスト\n");
			// A zero-length file checks that empty entries survive the round trip.
			File.WriteAllBytes(Path.Combine(src, "empty"), new byte[0]);
			string	packed = Path.Combine(_tmp, "src.packed");

			// 末尾の区切り文字はシェルの補完で付くことがある
			Assert.Contains("構築完了", Run("-b", "-i", src + "/", "-o", packed));
			Assert.Contains("展開完了", Run("-e", "-i", packed, "-o", Path.Combine(_tmp, "out")));

			foreach ( string name in new[] { "sub/data.bin", "日本語.txt", "empty" } ) {
				// Extraction puts the files in a folder named after the archive without its
				// extension.
				Assert.Equal(File.ReadAllBytes(Path.Combine(src, name)), File.ReadAllBytes(Path.Combine(_tmp, "out", "src", name)));
			}
		}

		[Fact]
		public void ExtractRefusesEntryOutsideFolder() {
			// The second entry checks that extraction carries on past the rejected one.
			string	fn = WriteArchive(("../x", "evil"), ("ok.txt", "good"));

			string	output = Run("-e", "-i", fn, "-o", Path.Combine(_tmp, "out"));

			Assert.Contains("展開エラー:不正なパス ../x", output);
			Assert.Contains("エラー検出数:1", output);
			Assert.False(File.Exists(Path.Combine(_tmp, "out", "x")));
			Assert.Equal("good", File.ReadAllText(Path.Combine(_tmp, "out", "test", "ok.txt")));
		}

		[Fact]
		public void ExtractReportsTruncatedArchive() {
			string	fn = WriteArchive(("a.txt", "good"));
			using ( FileStream fs = new FileStream(fn, FileMode.Open) ) {
				// Cutting 2 bytes leaves the last entry as "go", which is 2 short of its stated
				// size.
				fs.SetLength(fs.Length - 2);
			}

			string	output = Run("-e", "-i", fn, "-o", Path.Combine(_tmp, "out"));

			Assert.Contains("エラー：サイズ不一致 2", output);
			Assert.Equal("go", File.ReadAllText(Path.Combine(_tmp, "out", "test", "a.txt")));
		}

		[Fact]
		public void ListShowsEntriesAndWritesNothing() {
			string	fn = WriteArchive(("a.txt", "hello"), ("sub/b.txt", "hi"));

			string	output = Run("-l", "-i", fn);

			Assert.Contains("0001-a.txt (5)", output);
			Assert.Contains("0002-sub/b.txt (2)", output);
			// Only the archive itself should remain in the folder.
			Assert.Single(Directory.GetFileSystemEntries(_tmp));
		}

		[Theory]
		[InlineData("不正なオプション： z", "-z")]
		[InlineData("入力ファイルが見つかりません。", "-l", "-i", "missing.packed")]
		[InlineData("オプションの指定が不正です。")]
		public void MistakeGivesMessage( string message, params string[] args ) {
			Assert.Contains(message, Run(args));
		}
	}
}
