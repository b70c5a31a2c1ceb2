/*
 * Keeps one FontModel for every FontKind value, keyed in FontOptionMap, and copies whole sets of
 * font options between instances. The two-argument constructor also keeps references to a default
 * set and a startup set. It loads the startup values, and Reset and Restore copy those sets back
 * in on request. That constructor also listens for the static unify requests. After a confirmation
 * dialog, it applies the requested family to the Japanese or alphanumeric part of every model.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Markup;
using System.Windows.Threading;
using Newtonsoft.Json;
using Reactive.Bindings;
using Common;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// フォントオプションのビューモデル
    /// </summary>
    class FontOptionViewModel : DisposableBase
    {
        /// <summary>
        /// 指定項目のフォントモデル
        /// </summary>
        [JsonIgnore]
        public FontModel this[FontKind kind] => this.FontOptionMap[kind];

        /// <summary>
        /// PropVersion=2.1.0.0 以降のパラメータ
        /// </summary>
        public Dictionary<FontKind, FontModel> FontOptionMap { get; }

        /// <summary>
        /// 復元リクエスト
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand RestoreCommand { get; }

        /// <summary>
        /// フォントオプションのシリアライズ用構造体
        /// </summary>
        public FontOptionViewModel()
        {
            // すべてのオプションを初期化
            FontOptionMap = ((FontKind[])Enum.GetValues(typeof(FontKind)))
                .ToDictionary(x => x, x => new FontModel { Kind = x });
        }
        
        /// <summary>
        /// フォントオプションのコンストラクタ
        /// </summary>
        /// <param name="def">既定値</param>
        /// <param name="startup">起動時設定</param>
        public FontOptionViewModel(FontOptionViewModel def, FontOptionViewModel startup)
        {
            // すべてのオプションを初期化
            FontOptionMap = ((FontKind[])Enum.GetValues(typeof(FontKind)))
                .ToDictionary(x => x, x => new FontModel { Kind = x });

            // 復元コマンドと一括設定要求
            RestoreCommand = new ReactiveCommand();
            // Only instances built with this constructor subscribe; the parameterless constructor
            // leaves the static requests unanswered.
            FontModel.JpnUnifyRequest += this.OnJpnUnifyRequest;
            FontModel.EngUnifyRequest += this.OnEngUnifyRequest;
            // 既定値と起動時値
            Default = def;
            // These are references, not copies, so Reset and Restore read each set's values at the
            // time they are called.
            Startup = startup;
            // 値を初期化
            Set(startup);
        }

        /// <summary>
        /// 既定値で初期化
        /// </summary>
        public void Reset() => Set(Default);

        /// <summary>
        /// 起動時設定値に復元
        /// </summary>
        public void Restore() => Set(Startup);

        /// <summary>
        /// 既定値
        /// </summary>
        [JsonIgnore]
        readonly FontOptionViewModel Default;

        /// <summary>
        /// 起動時設定値
        /// </summary>
        [JsonIgnore]
        readonly FontOptionViewModel Startup;

        /// <summary>
        /// 入力したビューモデルの値をコピーする
        /// </summary>
        /// <param name="source"></param>
        private void Set(FontOptionViewModel source)
        {
            // A null source changes nothing; for example, a null startup set leaves the freshly
            // built models in place.
            if (source is null) { return; }

            // Both constructors build their maps from these same enum values, so each key is
            // present in both dictionaries.
            foreach (var key in (FontKind[])Enum.GetValues(typeof(FontKind)))
            {
                this.FontOptionMap[key].Set(source.FontOptionMap[key]);
            }
        }

        /// <summary>
        /// 日本語フォントの一括設定要求
        /// </summary>
        /// <param name="family_name"></param>
        private void OnJpnUnifyRequest(string family_name)
        {
            // The prompt shows the family Source name that arrived with the request.
            var result = MessageBox.Show($"全ての日本語フォントを\"{family_name}\"に設定します。\n続行しますか？", "確認", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            // Any result other than OK, including closing the box, leaves all fonts unchanged.
            if (result != MessageBoxResult.OK) { return; }

            foreach (var item in this.FontOptionMap.Values)
            {
                // This includes the model that raised the request; each one runs its own FaceList
                // rebuild if its family changes.
                item.SetJpn(family_name);
            }
        }

        /// <summary>
        /// 英数字フォントの一括設定要求
        /// </summary>
        /// <param name="family_name"></param>
        private void OnEngUnifyRequest(string family_name)
        {
            // Same confirmation as the Japanese request, but for the alphanumeric part.
            var result = MessageBox.Show($"全ての英数字フォントを\"{family_name}\"に設定します。\n続行しますか？", "確認", MessageBoxButton.OKCancel, MessageBoxImage.Question);
            if (result != MessageBoxResult.OK) { return; }

            // Only EngFamilyIndex changes here; a model with SameAsJpn on still shows its Japanese
            // family.
            foreach (var item in this.FontOptionMap.Values)
            {
                item.SetEng(family_name);
            }
        }
    }
}
