/*
 * Runs as a console program that parses options and performs one of three modes: b builds an
 * archive from a folder, e extracts one, and l lists its entries. CheckParam fills the static _arg
 * fields from the process command line, and Main reads them to choose default output paths and
 * call CBJIO, pausing two seconds between stages.
 */
using System;
using System.IO;
using System.Threading;

namespace CBJTool {
	class Program {
		// コマンド引数格納変数
		private static string	_arg_ifn = "";
		private static string	_arg_ofn = "";
		private static bool		_arg_build = false;
		private static bool		_arg_extract = false;
		private static bool		_arg_list = false;

		private static string	_arg_exe = "";

		//--------------------------------------------------------------
		// コマンド引数解析
		//--------------------------------------------------------------
		private static bool CheckParam( string [] args ) {

			// コマンド引数初期化
			args = System.Environment.GetCommandLineArgs();
			// args[0] is the executable path, which supplies the default output folder.
			_arg_exe = args[0];

			// オプションチェック
			for ( int i = 1; i < args.Length; i++ ) {

				if ( args[i].StartsWith("-") ) {
					// A leading dash is stripped and the rest lowercased, so "-B" matches "b".
					// Arguments without a dash are compared as they are.
					args[i] = args[i].Substring(1).ToLower();
				}

				try {
					switch ( args[i] ) {
						case "b":
							_arg_build = true;
							break;
						case "e":
							_arg_extract = true;
							break;
						case "l":
							_arg_list = true;
							break;
						case "i":
							// i and o consume the next argument. If none follows, the index throws
							// and the catch reports it and returns false.
							i++;
							// Trimming the trailing separator keeps BuildFiles' relative-name
							// Substring aligned.
							_arg_ifn = Path.TrimEndingDirectorySeparator(args[i]);
							break;
						case "o":
							i++;
							_arg_ofn = args[i];
							break;
						default:
							throw new Exception(string.Format("不正なオプション： {0}", args[i]));
					}
				} catch (Exception e) {
					Console.WriteLine(e.Message);
					return false;
				}
			}

			try {
				if ( _arg_build & !Directory.Exists(_arg_ifn) ) {
					throw new Exception(string.Format("入力フォルダが見つかりません。"));
				}
				if ( (_arg_extract | _arg_list) & !File.Exists(_arg_ifn) ) {
					throw new Exception(string.Format("入力ファイルが見つかりません。"));
				}
				// The XOR passes when either one mode or all three are set. All three cannot reach
				// this point, because the input cannot be both an existing folder and an existing
				// file.
				if ( !(_arg_build ^ _arg_extract ^ _arg_list) ) {
					throw new Exception(string.Format("オプションの指定が不正です。"));
				}
			} catch (Exception e) {
				Console.WriteLine(e.Message);
				return false;
			}

			return true;
		}


		//--------------------------------------------------------------
		// メイン
		//--------------------------------------------------------------
		static void Main(string[] args) {

			Console.WriteLine("CBJ Tool v1.0\n");
			Thread.Sleep( 2000 );

			TextWriter	tw = Console.Out;

			try {
				// コマンド引数チェック
				if ( CheckParam(args) ) {

					// 構築
					if ( _arg_build ) {
						Console.WriteLine("構築処理");

						if ( _arg_ofn.Length == 0 ) {
							// The default build output sits next to the executable, named after
							// the input folder, e.g. "C:\data\pics" gives "pics.packed".
							_arg_ofn = Path.Combine(Path.GetDirectoryName(_arg_exe), Path.GetFileName(_arg_ifn) );
							_arg_ofn = Path.ChangeExtension(_arg_ofn, ".packed");
						}

						Console.WriteLine(string.Format("入力元：{0}", _arg_ifn));
						Console.WriteLine(string.Format("出力先：{0}", _arg_ofn));

						Thread.Sleep( 2000 );
						Console.WriteLine("構築開始");
						CBJIO.BuildFiles(_arg_ifn, _arg_ofn, tw);
						Console.WriteLine("構築完了");
					}

					// 展開
					if ( _arg_extract ) {
						Console.WriteLine("展開処理");

						if ( _arg_ofn.Length == 0 ) {
							_arg_ofn = Path.GetDirectoryName(_arg_exe);
						}
						// Extraction always goes into a subfolder named after the archive without
						// its extension, e.g. "a.packed" becomes "<out>\a".
						_arg_ofn = Path.Combine(_arg_ofn, Path.GetFileNameWithoutExtension(_arg_ifn));

						Console.WriteLine(string.Format("入力元：{0}", _arg_ifn));
						Console.WriteLine(string.Format("出力先：{0}", _arg_ofn));

						Thread.Sleep( 2000 );
						Console.WriteLine("展開開始");
						CBJIO.ExtractFiles(_arg_ifn, _arg_ofn, tw);
						Console.WriteLine("展開完了");
					}

					// 一覧
					if ( _arg_list ) {
						Console.WriteLine("一覧処理");
						Console.WriteLine(string.Format("入力元：{0}", _arg_ifn));

						// Listing reads only the header and never touches the entry data.
						BFPK_VolumeHeader	vh = CBJIO.LoadVolumeHeader(_arg_ifn, tw);
						if ( vh == null ) {
							Console.WriteLine("ヘッダー読込失敗");
						} else {
							int	ecnt = 0;
							foreach ( BFPK_FileEntry fe in vh.Entries ) {
								ecnt++;
								Console.WriteLine( string.Format("{1:d4}-{0} ({2:###,###,##0})", fe.Name, ecnt, fe.FileSize));
							}
						}
					}

				}

			} catch (Exception e) {
				Console.WriteLine("不明なエラー:{0}", e.Message );
			}

			Thread.Sleep( 2000 );
		}
	}
}
