/*
 * Holds one configurable font, made of a Japanese family, an alphanumeric family, a typeface and a
 * point size, and turns the selected list indexes into WPF font values. The static constructor
 * builds FamilyList once from the installed system families. Each entry is labelled with its name
 * in the current culture's language, or with its Source when there is none, and the list is sorted
 * by that label; def_index is the message font's entry, or 0 when that font is not found.
 * JpnFamilyIndex drives JpnFamily, and a change there rebuilds FaceList and FaceIndex, which then
 * set Face and its Style, Weight and Stretch projections. When the two families differ,
 * CombinedFamilyName is "eng, jpn", a WPF fallback list in which the first family is tried first.
 * Set, SetJpn and SetEng map stored family Source names back to list indexes.
 */
using System;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// フォントモデル
    /// </summary>
    class FontModel : DisposableBase
    {
        /// <summary>
        /// フォント指定項目
        /// </summary>
        [JsonIgnore]
        public FontKind Kind { get; set; }

        /// <summary>
        /// 現在の言語
        /// </summary>
        private static XmlLanguage cur_language;

        /// <summary>
        /// 既定の書式
        /// </summary>
        private static FamilyTypeface default_face;

        /// <summary>
        /// フォントファミリ一覧
        /// </summary>
        [JsonIgnore]
        public static Tuple<string, FontFamily>[] FamilyList { get; }

        /// <summary>
        /// 日本語フォント選択用
        /// </summary>
        [JsonIgnore]
        public ReactivePropertySlim<int> JpnFamilyIndex { get; }

        /// <summary>
        /// 英数字フォント選択用
        /// </summary>
        [JsonIgnore]
        public ReactivePropertySlim<int> EngFamilyIndex { get; }

        /// <summary>
        /// DataGridの表示用のフォントファミリ名<jpn>
        /// </summary>
        public string JpnFamilyName { get; set; }

        /// <summary>
        /// DataGridの表示用のフォントファミリ名<eng>
        /// </summary>
        public string EngFamilyName { get; set; }

        /// <summary>
        /// [quelltext]日本語と同じフォントを使用するか
        /// </summary>
        public ReactivePropertySlim<bool> SameAsJpn { get; }

        /// <summary>
        /// [quelltext]使用するフォント書式のインデックス
        /// </summary>
        public ReactivePropertySlim<int> FaceIndex { get; }

        /// <summary>
        /// フォントのファミリー <jpn . quelltext>
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<FontFamily> JpnFamily { get; }

        /// <summary>
        /// フォントのファミリー <eng . quelltext>
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<FontFamily> EngFamily { get; }

        /// <summary>
        /// フォントのファミリー名
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<string> CombinedFamilyName { get; }

        /// <summary>
        /// 複合フォントの書式モデル
        /// </summary>
        [JsonIgnore]
        public ReactivePropertySlim<FamilyTypeface> Face { get; }

        /// <summary>
        /// フォントスタイル
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<FontStyle> Style { get; }

        /// <summary>
        /// フォント太さ
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<FontWeight> Weight { get; }

        /// <summary>
        /// フォント幅
        /// </summary>
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<FontStretch> Stretch { get; }

        /// <summary>
        /// 書式リスト
        /// </summary>
        [JsonIgnore]
        public ObservableCollection<Tuple<string, FontFamily, FamilyTypeface>> FaceList { get; } = new ObservableCollection<Tuple<string, FontFamily, FamilyTypeface>>();

        /// <summary>
        /// フォントサイズ in pt
        /// </summary>
        public ReactivePropertySlim<int> Size { get; } = new ReactivePropertySlim<int>((int)(SystemFonts.MessageFontSize));

        /// <summary>
        /// フォントサイズが変更された
        /// </summary>
        public event Action FontSizeChanged = new Action(() => { });

        /// <summary>
        /// 日本語フォントの一括設定リクエスト
        /// </summary>
        public static event Action<string> JpnUnifyRequest = new Action<string>(_ => { });

        /// <summary>
        /// 英数字フォントの一括設定リクエスト
        /// </summary>
        public static event Action<string> EngUnifyRequest = new Action<string>(_ => { });

        /// <summary>
        /// 日本語フォントの一括設定
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand JpnUnifyCommand { get; }

        /// <summary>
        /// 英数字フォントの一括設定
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand EngUnifyCommand { get; }

        /// <summary>
        /// 初期フォントでのインデックス
        /// </summary>
        private static readonly int def_index;

        /// <summary>
        /// 静的初期化
        /// </summary>
        static FontModel()
        {
            // 言語XML取得
            cur_language = XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag);
            // 既定の書式
            default_face = new FamilyTypeface();
            // フォントリスト項目名取得
            FamilyList = Fonts.SystemFontFamilies.Select(
                    x => Tuple.Create(x.FamilyNames.FirstOrDefault(y => y.Key == cur_language).Value ?? x.Source, x))
                .OrderBy(x => x.Item1)
                .ToArray();
            // 初期インデックス
            def_index = Math.Max(Array.FindIndex(FamilyList, x => x.Item1 == SystemFonts.MessageFontFamily.Source || x.Item2.Source == SystemFonts.MessageFontFamily.Source), 0);
        }

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public FontModel()
        {
            // フォントファミリ選択
            this.JpnFamilyIndex = new ReactivePropertySlim<int>(0);
            // Both indexes start at entry 0 of the sorted FamilyList, not at def_index; only Set,
            // SetJpn and SetEng move them to def_index.
            this.EngFamilyIndex = new ReactivePropertySlim<int>(0);
            // Starts false, so EngFamily follows EngFamilyIndex until this is switched on; once it
            // is on, EngFamily simply mirrors JpnFamily.
            this.SameAsJpn = new ReactivePropertySlim<bool>();
            // 日本語フォントファミリの反映
            this.JpnFamily = this.JpnFamilyIndex.Select(x => FamilyList[x].Item2).ToReadOnlyReactivePropertySlim<FontFamily>();
            // FaceList is filled only by this handler, so it always describes the last family
            // JpnFamily changed to.
            this.JpnFamily.PropertyChanged += this.OnJpnFamilyChanged;
            // 英数字用フォントファミリの反映
            this.EngFamily = this.JpnFamily.CombineLatest(this.EngFamilyIndex, this.SameAsJpn, (j, e, b) => b ? j : FamilyList[e].Item2).ToReadOnlyReactivePropertySlim<FontFamily>();
            // This handler only copies Source into EngFamilyName, the serialized name that Set
            // later looks up in FamilyList.
            this.EngFamily.PropertyChanged += this.OnEngFamilyChanged;
            // フォントファミリ名
            this.CombinedFamilyName = this.JpnFamily.CombineLatest(this.EngFamily, this.SameAsJpn,
                (j, e, b) => !b && j != e ? $"{e.Source}, {j.Source}" : j.Source ?? "").ToReadOnlyReactivePropertySlim<string>();

            // フォント書式
            this.Face = new ReactivePropertySlim<FamilyTypeface>(new FamilyTypeface());
            // -1 is out of range for OnFaceIndexChanged, so Face keeps its blank FamilyTypeface
            // until a real entry is chosen.
            this.FaceIndex = new ReactivePropertySlim<int>(-1);
            // FaceIndex is serialized and Face is not, so Face is always rebuilt from FaceIndex
            // and the current FaceList.
            this.FaceIndex.PropertyChanged += this.OnFaceIndexChanged;
            // フォントスタイルの反映
            this.Style = this.Face.Select(x => x.Style).ToReadOnlyReactivePropertySlim<FontStyle>();
            // These three follow Face, so choosing a list entry updates style, weight and stretch
            // together.
            this.Weight = this.Face.Select(x => x.Weight).ToReadOnlyReactivePropertySlim<FontWeight>();
            this.Stretch = this.Face.Select(x => x.Stretch).ToReadOnlyReactivePropertySlim<FontStretch>();

            // 日英の一括設定
            this.JpnUnifyCommand = new ReactiveCommand();
            this.EngUnifyCommand = new ReactiveCommand();
            // The request carries the family Source, which SetJpn and SetEng look up.
            this.JpnUnifyCommand.Subscribe(() => FontModel.JpnUnifyRequest(FamilyList[JpnFamilyIndex.Value].Item2.Source));
            // The request events are static, so a command on any FontModel reaches every handler
            // registered by any FontOptionViewModel.
            this.EngUnifyCommand.Subscribe(() => EngUnifyRequest(FamilyList[EngFamilyIndex.Value].Item2.Source));

            // フォントサイズの反映
            this.JpnFamily.PropertyChanged += (_, __) => FontSizeChanged();
            // Despite its name, FontSizeChanged also fires on family and typeface changes, so a
            // single family change can raise it more than once.
            this.EngFamily.PropertyChanged += (_, __) => FontSizeChanged();
            this.Size.PropertyChanged += (_, __) => FontSizeChanged();
            this.Face.PropertyChanged += (_, __) => FontSizeChanged();
        }

        /// <summary>
        /// 日本語 : 使用するフォントが変更された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnJpnFamilyChanged(object sender, EventArgs e)
        {
            // フォント名の反映
            this.JpnFamilyName = this.JpnFamily.Value.Source;

            // 書式リストの初期化
            this.FaceIndex.Value = -1;
            // FaceIndex is set to -1 before the list is cleared, so the handler ignores it while
            // the list is empty. This also makes the later assignment of 0 a real change even when
            // the old index was already 0.
            this.FaceList.Clear();
            // Entry 0 is always the shared default typeface, so after every rebuild the list has
            // at least one item and index 0 is valid.
            this.FaceList.Add(Tuple.Create("デフォルト", this.JpnFamily.Value, default_face));
            // For a family with three typefaces, the list becomes four entries: the default entry
            // followed by the three typefaces in the family's order.
            foreach (var face in this.JpnFamily.Value.FamilyTypefaces)
            {
                // The label prefers the face name in the current culture's language and otherwise
                // takes the first name available.
                this.FaceList.Add(Tuple.Create(face.AdjustedFaceNames.FirstOrDefault(x => x.Key == cur_language).Value
                     ?? face.AdjustedFaceNames.First().Value, this.JpnFamily.Value, face));
            }
            // Going from -1 to 0 always notifies, so Face is reset to the default typeface of the
            // new family.
            this.FaceIndex.Value = 0;
        }

        /// <summary>
        /// 英数字 : 使用するフォントが変更された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnEngFamilyChanged(object sender, EventArgs e)
        {
            // フォント名の反映
            this.EngFamilyName = this.EngFamily.Value.Source;
        }

        /// <summary>
        /// 書式の種類が変更された
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnFaceIndexChanged(object sender, EventArgs e)
        {
            // Skips -1 and indexes past the end, for example a saved index of 5 when the current
            // family lists only 3 entries.
            if (this.FaceIndex.Value < 0 || this.FaceList.Count <= this.FaceIndex.Value) { return; }
            this.Face.Value = this.FaceList[this.FaceIndex.Value].Item3;
        }

        /// <summary>
        /// 他のオプションの値を複製する
        /// </summary>
        /// <param name="source"></param>
        public void Set(FontModel source)
        {
            // 日本語と同じフォントを使用する
            this.SameAsJpn.Value = source.SameAsJpn.Value;

            // フォントサイズの設定
            this.Size.Value = Math.Max(source.Size.Value, 1);

            // 指定のフォントファミリをインスタンスに入力
            var index = Array.FindIndex(FamilyList, x => x.Item2.Source == source.JpnFamilyName);
            // Families are matched by Source, not by display label; a name that is not installed
            // falls back to def_index below.
            if (0 <= index)
            {
                // When the index actually changes, OnJpnFamilyChanged runs here, so the count
                // checked next belongs to the new family's FaceList.
                this.JpnFamilyIndex.Value = index;
                // A negative saved index also passes this check; OnFaceIndexChanged then ignores
                // it, and Face keeps whatever it already held.
                if (source.FaceIndex.Value < this.FaceList.Count)
                {
                    this.FaceIndex.Value = source.FaceIndex.Value;
                }
                else
                {
                    // 0 is the default-typeface entry that every rebuilt list contains.
                    this.FaceIndex.Value = 0;
                }
            }
            else
            {
                // FaceIndex is not copied in this case; it stays at whatever the family change
                // left it, which is 0 after a rebuild.
                this.JpnFamilyIndex.Value = def_index;
            }

            // 指定のフォントファミリをインスタンスに入力
            index = Array.FindIndex(FamilyList, x => x.Item2.Source == source.EngFamilyName);

            // SameAsJpn was copied first, so EngFamily recomputes with the right flag when this
            // index changes.
            if (0 <= index)
            {
                this.EngFamilyIndex.Value = index;
            }
            else
            {
                // An unknown alphanumeric name reuses the Japanese index, so both parts use one
                // family, unlike SetEng, which falls back to def_index.
                this.EngFamilyIndex.Value = this.JpnFamilyIndex.Value;
            }
        }

        /// <summary>
        /// 指定したフォント名を適用する<jpn/>
        /// </summary>
        /// <param name="family_name"></param>
        public void SetJpn(string family_name)
        {
            // 指定のフォントファミリをインスタンスに入力
            var index = Array.FindIndex(FamilyList, x => x.Item2.Source == family_name);
            // Same Source lookup as Set, but FaceIndex is left alone; a family change still resets
            // it to 0 through OnJpnFamilyChanged.
            if (0 <= index)
            {
                this.JpnFamilyIndex.Value = index;
            }
            else
            {
                // An unknown name selects the system message font's entry.
                this.JpnFamilyIndex.Value = def_index;
            }
        }

        /// <summary>
        /// 指定したフォント名を適用する<eng/>
        /// </summary>
        /// <param name="family_name"></param>
        public void SetEng(string family_name)
        {
            // 指定のフォントファミリをインスタンスに入力
            var index = Array.FindIndex(FamilyList, x => x.Item2.Source == family_name);

            // Unify requests pass a Source taken from FamilyList, so this lookup finds it whenever
            // the font lists match.
            if (0 <= index)
            {
                this.EngFamilyIndex.Value = index;
            }
            else
            {
                // An unknown name goes to def_index here, not to the Japanese index as in Set.
                this.EngFamilyIndex.Value = def_index;
            }
        }
    }
}
