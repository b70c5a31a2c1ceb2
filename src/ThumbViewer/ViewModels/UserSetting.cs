/*
 * A plain bag of values that the dialogs remember between uses: choice indices, regular expression
 * patterns, file names, encoding flags, window placement and date filter settings. The defaults
 * are 0, empty strings or false, except Exif_BOM, Exif_BigEndian and Maximized, which start as
 * true. Nothing here validates a value or checks an index against the choices it selects. Named
 * string arrays go into a dictionary through StoreArray and are read back with TryLoadArray.
 */
using System.Collections.Generic;
using System.Windows;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// 各種ダイアログが記憶するユーザ設定値
	/// </summary>
	internal class UserSetting
	{
		/// <summary>置換[対象]インデックス</summary>
		public int Replace_Target { get; set; } = 0;

		/// <summary>項目テーブル[対象]インデックス</summary>
		public int Table_Target { get; set; } = 0;

		/// <summary>項目選択[対象]インデックス</summary>
		public int Selection_Target { get; set; } = 0;

		/// <summary>項目テーブル[出力コード]インデックス</summary>
		public int Table_Encode { get; set; } = 0;

		/// <summary>項目テーブル[BOM]</summary>
		public bool Table_BOM { get; set; } = false;

		/// <summary>項目テーブル[ビッグエディアン]</summary>
		public bool Table_BigEndian { get; set; } = false;

		/// <summary>Exif[出力コード]インデックス</summary>
		public int Exif_Encode { get; set; } = 0;

		/// <summary>Exif[整形]インデックス</summary>
		public int Exif_Format { get; set; } = 0;

		/// <summary>置換[対象外の扱い]インデックス</summary>
		public int Replace_Treat { get; set; } = 0;

		/// <summary>項目テーブル[対象外の扱い]インデックス</summary>
		public int Table_Treat { get; set; } = 0;

		/// <summary>項目選択[対象外の扱い]インデックス</summary>
		public int Selection_Treat { get; set; } = 0;


		/// <summary>置換[抽出正規表現]</summary>
		public string Replace_ExtractPattern { get; set; } = string.Empty;

		/// <summary>置換[置換正規表現]</summary>
		public string Replace_ReplacePattern { get; set; } = string.Empty;

		/// <summary>項目テーブル[抽出正規表現]</summary>
		public string Table_ExtractPattern { get; set; } = string.Empty;

		/// <summary>項目テーブル[出力項目]</summary>
		public string Table_OutputPattern { get; set; } = string.Empty;

		/// <summary>項目選択[抽出正規表現]</summary>
		public string Selection_ExtractPattern { get; set; } = string.Empty;

		/// <summary>項目選択[検索正規表現]</summary>
		public string Selection_SearchPattern { get; set; } = string.Empty;

		/// <summary>項目テーブル[ファイル名]</summary>
		public string Table_FileName { get; set; } = string.Empty;

		/// <summary>Exif[ファイル名]</summary>
		public string Exif_SaveFileName { get; set; } = string.Empty;

		/// <summary>Exif[BOM]</summary>
		public bool Exif_BOM { get; set; } = true;

		/// <summary>Exif[ビッグエディアン]</summary>
		public bool Exif_BigEndian { get; set; } = true;

		/// <summary>名前を変更[変更後の名前]</summary>
		public string Rename_Name { get; set; } = string.Empty;

		/// <summary>名前を変更[拡張子]</summary>
		public string Rename_Ext { get; set; } = string.Empty;

		/// <summary>新規項目[ファイル名]</summary>
		public string NewItem_Name { get; set; } = string.Empty;

		/// <summary>メイン画面の位置の大きさ</summary>
		public Rect WindowRect { get; set; } = new Rect(0, 0, 0, 0);

		/// <summary>メイン画面を最大化するかどうか</summary>
		public bool Maximized { get; set; } = true;


		/// <summary>初回起動かどうか</summary>
		public bool Initialized { get; set; } = false;

		/// <summary>複数ファイルの名前を変更する際に拡張子を対象外にする</summary>
		public bool Rename_ModExt { get; set; } = false;

		/// <summary>絞込み条件の[ファイルの種類]のインデックス</summary>
		public int Filter_ItemKind { get; set; } = 0;

		/// <summary>絞込み条件の[結合方法]のインデックス</summary>
		public int Filter_CouplingMode { get; set; } = 0;

		/// <summary>項目テーブル[生成形式]のインデックス</summary>
		public int Table_Format { get; set; } = 0;



		/// <summary>絞込み条件の[作成日]の設定値</summary>
		public string SetDate_Created { get; set; } = string.Empty;

		/// <summary>絞込み条件の[変更日]の設定値</summary>
		public string SetDate_Modified { get; set; } = string.Empty;

		/// <summary>絞込み条件の追加する際の[作成日]の有効/無効</summary>
		public bool SetDate_CreatedValid { get; set; } = false;

		/// <summary>絞込み条件の追加する際の[変更日]の有効/無効</summary>
		public bool SetDate_ModifiedValid { get; set; } = false;

		/// <summary>
		/// An index like the other ones here, starting at 0, with no range check in this class.
		/// </summary>
		public int NewItem_Kind { get; set; } = 0;

		/// <summary>
		/// 任意の名前・値のペアの文字配列を保持する辞書
		/// </summary>
		public Dictionary<string, string[]> StringArray { get; } = new Dictionary<string, string[]>();

		/// <summary>
		/// 任意の名前・値のペアの文字配列を格納する。
		/// </summary>
		/// <param name="name">辞書の項目名</param>
		/// <param name="data">辞書の値</param>
		public void StoreArray(string name, string[] data) { this.StringArray[name] = data; }

		/// <summary>
		/// 指定した名前の項目のデータを取得する。
		/// </summary>
		/// <param name="name">取得する項目の名前</param>
		/// <param name="data">項目の値</param>
		/// <returns>項目の値を取得出来たかどうか</returns>
		public bool TryLoadArray(string name, out string[] data)
		{
			// A missing name returns false and sets data to null. StoreArray overwrites an
			// existing name instead of throwing, and keeps the caller's array reference, so later
			// edits to that array show up here. Names are matched with the dictionary's default
			// case-sensitive comparer, and a null name throws ArgumentNullException.
			return this.StringArray.TryGetValue(name, out data);
		}
	}
}
