namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// Grouped by value in blocks of a hundred under the labels of SettingModel; the last value is
	/// never listed.
	/// </summary>
	enum FileKeyAction
	{
		// [ファイルシステム]
		コピー_ファイルビュー = 0,
		切り取り_ファイルビュー,
		削除_ファイルビュー,
		プロパティ_ファイルビュー,
		コピー_ツリービュー,
		切り取り_ツリービュー,
		貼り付け,
		削除_ツリービュー,
		プロパティ_ツリービュー,
		シンボリックリンク作成,
		ジャンクション作成,
		ハードリンク作成,
		元に戻す,
		やり直し,
		右クリックメニュー,
		拡張右クリックメニュー,
		プレビューor実行,
		管理者として実行,
		// [リストビュー]
		全アイテム選択 = 100,
		全アイテム選択解除,
		全ファイル選択,
		全フォルダ選択,
		フォーカスアイテム選択反転,
		全アイテムの選択反転,
		フォーカス移動_左,
		フォーカス移動_上,
		フォーカス移動_右,
		フォーカス移動_下,
		スクロール_先頭,
		スクロール_末尾,
		スクロール_1行上,
		スクロール_1行下,
		スクロール_1ページ上,
		スクロール_1ページ下,
		ファイルリスト更新,
		サブフォルダ内の表示,
		// [サムネイルビュー]
		サムネイルを保存 = 200,
		保存したサムネイルを削除,
		サムネイル拡大_横,
		サムネイル拡大_縦,
		サムネイル縮小_横,
		サムネイル縮小_縦,
		// [フォルダツリー]
		戻る = 300,
		進む,
		親フォルダに移動,
		子フォルダに移動,
		フォルダを展開or格納,
		上方向のフォルダに移動,
		下方向のフォルダに移動,
		上の兄弟フォルダに移動,
		下の兄弟フォルダに移動,
		// [ダイアログ]
		リネームダイアログ = 400,
		新規作成ダイアログ,
		一括リネームダイアログ,
		テーブル出力ダイアログ,
		時刻書き換えダイアログ,
		パターン選択ダイアログ,
		フィルターダイアログ,
		Exif情報ダイアログ,
		ツールダイアログ,
		設定ダイアログ,
		// [ブックマーク]
		ブックマーク_追加 = 500,
		ブックマーク_削除,
		ブックマーク1に移動,
		ブックマーク2に移動,
		ブックマーク3に移動,
		ブックマーク4に移動,
		ブックマーク5に移動,
		ブックマーク6に移動,
		ブックマーク7に移動,
		ブックマーク8に移動,
		ブックマーク9に移動,
		// [タブ]
		タブを追加 = 600,
		タブを削除,
		タブをコピー,
		タブをロック,
		タブを右に移動,
		タブを左に移動,
		次のタブに移動,
		前のタブに移動,
		タブ1に移動,
		タブ2に移動,
		タブ3に移動,
		タブ4に移動,
		タブ5に移動,
		タブ6に移動,
		タブ7に移動,
		タブ8に移動,
		タブ9に移動,
		// [外部ツール]
		外部ツール1実行 = 700,
		外部ツール2実行,
		外部ツール3実行,
		外部ツール4実行,
		外部ツール5実行,
		外部ツール6実行,
		外部ツール7実行,
		外部ツール8実行,
		外部ツール9実行,
		// [その他]
		最大化の切り替え = 800,
		最小化,
		アプリケーション終了,
		ディスプレイOFF,
		クリップボード画像保存,
		なし,
	}

	/// <summary>
	/// The last value is never listed.
	/// </summary>
	enum DisplayKeyAction
	{
		次ページ,
		前ページ,
		次ファイル,
		前ファイル,
		次フレーム,
		前フレーム,
		先頭フレーム,
		アニメーション切替,
		画像右回転,
		画像左回転,
		画像水平反転,
		画像垂直反転,
		回転と反転をリセット,
		画像のロック,
		なし,
	}

	// Mouse actions: value 0 leaves a slot unassigned.
	enum FolderClickAction
	{
		なし,
		選択,
		追加選択,
		展開or格納,
		メニュー,
		拡張メニュー,
		上方向へ,
		下方向へ,
		親フォルダへ,
		子フォルダへ,
		上の兄弟へ,
		下の兄弟へ,
	}

	enum FileClickAction
	{
		なし,
		単一選択,
		範囲選択,
		選択反転,
		パターン選択,
		メニュー,
		拡張メニュー,
	}

	enum FileDragAction
	{
		なし,
		移動,
		コピー,
		簡易同期,
		リンク,
		相対Symリンク,
		絶対Symリンク,
		ジャンクション,
		ハードリンク,
	}

	enum FolderWheelAction
	{
		なし,
		スクロール_上小,
		スクロール_下小,
		スクロール_上中,
		スクロール_下中,
		スクロール_上大,
		スクロール_下大,
		スクロール_先頭,
		スクロール_末尾,
		スクロール_左,
		スクロール_右,
		上方向へ,
		下方向へ,
		親フォルダへ,
		子フォルダへ,
	}

	enum FileWheelAction
	{
		なし,
		スクロール_上小,
		スクロール_下小,
		スクロール_上大,
		スクロール_下大,
		スクロール_先頭,
		スクロール_末尾,
		フォーカス_前,
		フォーカス_次,
		フォーカス_前行,
		フォーカス_次行,
	}

	enum DisplayClickAction
	{
		なし,
		次ページ,
		前ページ,
		次ファイル,
		前ファイル,
		次フレーム,
		前フレーム,
		先頭フレーム,
		アニメ切替,
	}

	enum DisplayDragAction
	{
		なし,
		ルーペ,
		画像移動,
	}

	/// <summary>
	/// The values are the tab indexes of the operations window.
	/// </summary>
	enum OperateKind
	{
		リネーム,
		新規作成,
		一括リネーム,
		テーブル出力,
		時刻書き換え,
		パターン選択,
		外部ツール,
	}

	/// <summary>
	/// The same values as ModifierKeys.
	/// </summary>
	[System.Flags]
	enum Modifiers
	{
		なし = 0,
		Alt = 1,
		Ctrl = 2,
		Shift = 4,
	}

	/// <summary>
	/// The values are the column indexes of the folder tree.
	/// </summary>
	enum TreeSortBy
	{
		FolderName,
		DateCreated,
		DataModified,
	}

	enum FontKind
	{
		ツリービュー,
		ツリービュー_選択アイテム,
		リストビュー,
		サムネイルビュー,
		ツールバー,
		ダイアログ,
		プレビューウィンドウ,
	}

	enum SpreadDisplay
	{
		しない,
		左から読む,
		右から読む,
		上から読む,
		下から読む,
	}

	enum DisplayMode
	{
		画像サイズに合わせる,
		ウィンドウサイズに合わせる,
		何もしない,
	}

	enum AdvanceDirection
	{
		右に進む,
		左に進む,
	}

	enum ExcludeType
	{
		除外しない,
		ブラックリスト,
		ホワイトリスト,
	}

	enum HorzPos
	{
		左寄せ,
		中央,
		右寄せ,
	}

	enum MultiFileMethods
	{
		順番に実行する,
		同時に実行する,
		引数に列挙する,
	}

	enum FilterKinds
	{
		ファイル名,
		属性,
		ファイルサイズ,
		日時,
		画像サイズ,
	}

	enum ItemKinds
	{
		全て,
		ファイル,
		フォルダ,
	}

	enum CouplingModes
	{
		AND,
		OR,
	}

	enum DateKinds
	{
		作成日時,
		更新日時,
	}

	/// <summary>
	/// A size is the count shifted left by ten bits per step.
	/// </summary>
	enum BinaryPrefix
	{
		Byte,
		KiByte,
		MiByte,
		GiByte,
		TiByte,
		PiByte,
	}

	enum TargetParts
	{
		全体,
		名前,
		拡張子,
		種類,
	}

	enum CaseTreats
	{
		無視する,
		区別する,
	}

	enum TextEncode
	{
		SJIS,
		UTF8,
		UTF16,
		UTF32,
	}

	enum FileFormat
	{
		テキスト,
		xlsx,
	}
}

namespace ThumbViewer
{
	/// <summary>
	/// The encoding of the saved thumbnails; used by the models and the options alike.
	/// </summary>
	enum ImageFormats
	{
		PNG,
		JPEG,
		JPEG_XR,
	}
}
