/*
 * Packs a folder tree into one archive file and reads it back. The archive starts with a header: a
 * four-byte ASCII tag, a 32-bit compressed flag and an entry count, then for each entry a name
 * length, the UTF-8 name, the original size and a data offset. BuildFiles reserves the header
 * space first and appends each file as a 32-bit compressed length followed by Deflate data. Once
 * every offset is known, it rewinds and writes the header. ExtractFiles starts from
 * LoadVolumeHeader, then seeks to each entry's offset and inflates or copies the data into a path
 * that IsInsideFolder has checked.
 */
using System;
using System.IO;
using System.Text;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;
using ICSharpCode.SharpZipLib.Zip.Compression;

namespace CBJTool {
	public static class CBJIO {
		
		//-------------------------------------------------------------------
		// ボリュームヘッダー読み込み
		//-------------------------------------------------------------------
		public static BFPK_VolumeHeader LoadVolumeHeader( string fn, TextWriter tw ) {
			// Entries starts as an empty array, so the loop below can grow it one entry at a time.
			BFPK_VolumeHeader result = new BFPK_VolumeHeader();

			FileStream		fs = null;
			BinaryReader	br = null;

			try {
				tw.WriteLine("ヘッダー読み込み…");
				fs = new FileStream( fn, FileMode.Open, FileAccess.Read, FileShare.Read );
				br = new BinaryReader(fs);

				fs.Seek(0, SeekOrigin.Begin);

				result.Tag = Encoding.ASCII.GetString( br.ReadBytes(4) );
				tw.WriteLine( string.Format("識別ID: {0}", result.Tag) );

				// Any nonzero 32-bit value reads as true.
				result.Compressed = Convert.ToBoolean( br.ReadInt32() );
				tw.WriteLine( string.Format("圧縮: {0}", result.Compressed.ToString()) );

				result.Count = br.ReadUInt32();
				tw.WriteLine( string.Format("エントリー数: {0:###,###,##0}", result.Count) );

				// Count comes from the file. If the data runs out first, the read throws, and the
				// catch turns that into a null result.
				for ( int i = 0; i < result.Count; i++ ) {
					BFPK_FileEntry	fe = new BFPK_FileEntry();
					fe.NameLength = br.ReadUInt32();
					fe.Name = Encoding.UTF8.GetString( br.ReadBytes((int)fe.NameLength) );
					fe.FileSize = br.ReadUInt32();
					fe.DataOffset = br.ReadUInt32();
					// The array grows by one per entry, so after the loop Entries.Length matches
					// the number of entries read.
					Array.Resize(ref result.Entries, result.Entries.Length+1);
					result.Entries[result.Entries.Length-1] = fe;
				}
				if ( tw != null ) {
					tw.WriteLine("ヘッダー読み込み完了");
				}
			} catch ( Exception e ) {
				if ( tw != null ) {
					tw.WriteLine(string.Concat(e.Message, ": ", fn) );
				}
				// Null is the failure signal that ExtractFiles and Program check for.
				result = null;
			} finally {
				if ( br != null ) {
					br.Close();
				}
				if ( fs != null ) {
					fs.Close();
				}
			}
			return result;
		}

		
		//-------------------------------------------------------------------
		// ファイル構築
		//-------------------------------------------------------------------
		public static void BuildFiles( string dir, string fn, TextWriter tw ) {
			// ファイルリスト取得
			string[]	fl = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);

			// テンポラリファイル生成
			string		tmpfn = Path.GetTempFileName();

			try {

				// ヘッダーセット作成
				tw.WriteLine("ヘッダー作成");
				tw.WriteLine( string.Format("圧縮: {0}", true.ToString()) );
				tw.WriteLine( string.Format("エントリー数: {0:###,###,##0}", fl.Length) );
				tw.WriteLine("");

				tw.WriteLine("ファイル圧縮中…");

				// Count and names are known up front, while DataOffset and FileSize are filled in
				// as each file is written.
				BFPK_VolumeHeader	vh = new BFPK_VolumeHeader();
				vh.Compressed = true;
				vh.Count = (uint)fl.Length;
				vh.Entries = new BFPK_FileEntry[fl.Length];
				for ( int i = 0; i < fl.Length; i++ ) {
					vh.Entries[i] = new BFPK_FileEntry();
					// The name is the path relative to dir with forward slashes, e.g. dir "C:\in"
					// and file "C:\in\a\b.txt" give "a/b.txt". This relies on dir having no
					// trailing separator, which Program trims.
					vh.Entries[i].Name = fl[i].Substring(dir.Length+1).Replace("\\","/");
					// NameLength is the UTF-8 byte count rather than the character count, because
					// the header stores the raw bytes.
					vh.Entries[i].NameLength = (uint)Encoding.UTF8.GetByteCount(vh.Entries[i].Name);
				}

				// 出力ファイル作成、ヘッダー領域確保
				FileStream	ofs = new FileStream(fn, FileMode.Create, FileAccess.Write, FileShare.Write);
				// Zeros reserve exactly HeaderSize bytes, so the first entry's data starts right
				// after where the header will later go.
				ofs.Write( new byte[vh.HeaderSize], 0, vh.HeaderSize );

				// ファイル書込み
				int	cnt = 0;
				int p = 0;
				foreach ( BFPK_FileEntry fe in vh.Entries ) {

					cnt++;

					// DataOffset points at this entry's 4-byte length prefix, not at the Deflate
					// data, and ExtractFiles reads that prefix before inflating.
					FileStream ifs = new FileStream(Path.Combine(dir, fe.Name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);

					//-- 圧縮
					// データ位置
					fe.DataOffset = (uint)ofs.Position;

					// 入力ファイルサイズ
					fe.FileSize = (uint)ifs.Length;

					// 一時ファイル作成
					MemoryStream		tmp = new MemoryStream();

					// DeflaterStream作成
					DeflaterOutputStream	dos	= new DeflaterOutputStream(tmp, new Deflater(Deflater.DEFAULT_COMPRESSION));

					// ファイル出力
					CopyStream(ifs, dos, (uint)ifs.Length);

					// ストリームフラッシュ
					dos.Flush();
					// Finish writes the remaining compressed output and the end of the Deflate
					// stream into tmp, so tmp.Length is the complete compressed size.
					dos.Finish();

					// 出力ファイルサイズ書き込み
					tmp.Position = 0;
					// The compressed length is written as four little-endian bytes, which
					// ExtractFiles reads back with ReadUInt32.
					ofs.Write( BitConverter.GetBytes((uint)tmp.Length), 0, 4 );

					// 出力ファイル書き込み
					CopyStream( tmp, ofs );

					// 一時ファイルクローズ
					dos.Close();
					tmp.Close();

					ifs.Close();

					// 経過表示
					if ( p < ((double)cnt / fl.Length * 100) ) {
						tw.WriteLine( Convert.ToInt32((double)cnt / fl.Length * 100).ToString("d2") + "%");
						p+=5;
						if ( p < ((float)cnt / vh.Entries.Length) ) {
							tw.WriteLine(string.Format("{0:d2}%",p));
							p+=5;
						}
					}
				}

				// ファイルヘッダー追加付け足し
				ofs.Write(new byte[65536], 0, 65536);

				// ヘッダー出力
				ofs.Position = 0;
				// Writing starts at position 0 over the reserved zeros, and the header ends
				// exactly where the first entry's data begins.
				BinaryWriter	bw = new BinaryWriter(ofs);

				// ヘッダー出力
				bw.Write( Encoding.ASCII.GetBytes("BFPK"), 0, 4 );
				// The flag is written as a 32-bit 1 or 0 to match the ReadInt32 in
				// LoadVolumeHeader.
				bw.Write( Convert.ToUInt32(vh.Compressed) );
				bw.Write(vh.Count);
				foreach ( BFPK_FileEntry fe in vh.Entries ) {
					bw.Write( fe.NameLength );
					bw.Write( Encoding.UTF8.GetBytes(fe.Name), 0, (int)fe.NameLength );
					bw.Write( fe.FileSize );
					bw.Write( fe.DataOffset );
				}

				// 出力ファイルクローズ
				ofs.Close();

			} finally {
				// 一時ファイル削除
				File.Delete(tmpfn);
			}
		}


		//-------------------------------------------------------------------
		// ファイル展開
		//-------------------------------------------------------------------
		public static void ExtractFiles( string fn, string dir, TextWriter tw ) {

			// ヘッダー読み込み
			BFPK_VolumeHeader vh = LoadVolumeHeader(fn, tw);
			int errcnt = 0;
			// A null header means nothing could be read, so no entries are extracted.
			if ( vh == null ) {
				tw.WriteLine("ヘッダー読込失敗");
				return;
			}

			// ファイル展開
			FileStream		bfn_fs = new FileStream(fn, FileMode.Open, FileAccess.Read, FileShare.Read);
			BinaryReader	bfn_br = new BinaryReader(bfn_fs);

			tw.WriteLine("ファイル展開中…");
			int ecnt = 0;
			// Each entry is handled on its own. Failures are counted in errcnt and the loop moves
			// on to the next entry.
			foreach ( BFPK_FileEntry fe in vh.Entries ) {

				ecnt++;

				tw.WriteLine( string.Format("{1:d4}-{0} ({2:###,###,##0})", fe.Name, ecnt, fe.FileSize));

				string	ofn = Path.Combine(dir, fe.Name);

				// 出力先フォルダ外へのパスは展開しない
				if ( !IsInsideFolder(dir, ofn) ) {
					tw.WriteLine("展開エラー:不正なパス " + fe.Name);
					errcnt++;
					continue;
				}

				// 出力先フォルダ作成
				if ( !Directory.Exists(Path.GetDirectoryName(ofn)) ) {
					// Names containing slashes need their subfolders created before the file can
					// be opened.
					Directory.CreateDirectory(Path.GetDirectoryName(ofn));
				}

				// 出力先ファイルオープン
				FileStream	ofs = null;
				try {
					ofs = new FileStream(ofn, FileMode.Create, FileAccess.Write, FileShare.Write);

					// 入力ファイルシーク
					bfn_fs.Seek(fe.DataOffset, SeekOrigin.Begin);

					uint	sz = fe.FileSize;
					// For compressed archives, ReadUInt32 consumes the length prefix and leaves
					// the stream at the Deflate data. The inflated copy is then bounded by the
					// original FileSize.
					if ( vh.Compressed ) {
						// 出力ファイル長さ取得
						sz = bfn_br.ReadUInt32();

						InflaterInputStream iis = new InflaterInputStream(bfn_fs, new Inflater());
						CopyStream(iis, ofs, fe.FileSize);

					} else {
						CopyStream(bfn_fs, ofs, sz);
					}
					// A truncated or failed copy leaves Position below FileSize, which is reported
					// as a size mismatch.
					if ( fe.FileSize != ofs.Position ) {
						tw.WriteLine( string.Format("エラー：サイズ不一致 {0:###,###,##0}", ofs.Position) );
						errcnt++;
					}
				} catch ( Exception e ) {
					tw.WriteLine("展開エラー:" + e.Message);
					errcnt++;
				} finally {
					if ( ofs != null ) {
						ofs.Close();
					}
				}
			}
			tw.WriteLine("展開ファイル数：{0:###,###}", ecnt);

			if ( errcnt > 0 ) {
				tw.WriteLine( string.Format("エラー検出数:{0:d}",errcnt) );
			}

			bfn_br.Close();
			bfn_fs.Close();
		}


		//-------------------------------------------------------------------
		// 出力先フォルダ内判定
		//-------------------------------------------------------------------
		private static bool IsInsideFolder( string dir, string path ) {
			// An empty dir is treated as the current folder.
			string	root = Path.GetFullPath(dir.Length == 0 ? "." : dir);
			// The trailing separator keeps "C:\out" from matching "C:\outer\x" in the prefix test.
			if ( !root.EndsWith(Path.DirectorySeparatorChar.ToString()) ) {
				root += Path.DirectorySeparatorChar;
			}
			string	full = Path.GetFullPath(path);
			// The test compares the fully resolved paths, so ".." segments in an entry name are
			// resolved before checking.
			return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
		}


		//-------------------------------------------------------------------
		// ストリーム出力
		//-------------------------------------------------------------------
		private static void CopyStream(System.IO.Stream input, System.IO.Stream output)
		{
			// Copies until Read returns 0, i.e. to the end of input.
			byte[] buffer = new byte[4096];
			int len;
			while ( (len = input.Read(buffer, 0, buffer.Length)) > 0 ) {
				output.Write(buffer, 0, len);
			}
		}
		/// <summary>
		/// Copies at most length bytes, shrinking the last buffer so Read never asks for more. For
		/// example, length 5000 reads 4096 and then 904. It stops early if input ends.
		/// </summary>
		private static void CopyStream(System.IO.Stream input, System.IO.Stream output, uint length)
		{
			byte[] buffer = new byte[4096];
			while ( length > 0 ) {
				if ( length < 4096 ) {
					buffer = new byte[length];
				}
				int len = input.Read(buffer, 0, buffer.Length);
				if ( len <= 0 ) {
					break;
				}
				output.Write(buffer, 0, len);
				length -= (uint)len;
			}
		}

	}


	//-------------------------------------------------------------------
	// バイナリファイル管理クラス
	//-------------------------------------------------------------------

	public class BFPK_FileEntry {
		/// <summary>
		/// NameLength is the name's UTF-8 byte count.
		/// </summary>
		public	uint	NameLength		{ get; set; }
		public	string	Name			{ get; set; }
		public	uint	FileSize		{ get; set; }
		/// <summary>
		/// DataOffset is the absolute file position of the entry's data.
		/// </summary>
		public	uint	DataOffset		{ get; set; }
	}
	public class BFPK_VolumeHeader {
		public	string	Tag			= "BFPK";
		public	bool	Compressed	{ get; set; }
		public	uint	Count		{ get; set; }
		public	BFPK_FileEntry[]	Entries = new BFPK_FileEntry[]{};

		/// <summary>
		/// HeaderSize is 12 fixed bytes (tag, flag, count), plus 12 per entry for its three uint
		/// fields, plus the name bytes. For example, names "a.txt" and "bb" give 12 + 24 + 7 = 43.
		/// </summary>
		public int HeaderSize {
			get {
				int	sz = 0;
				foreach ( BFPK_FileEntry fe in Entries ) {
					sz += (int)fe.NameLength;
				}
				sz = sz + (int)Count*4*3 + 12;
				return sz;
			}
		}
	}

}
