/*
 * Keeps a list of filters and decides for each item whether it stays visible. Filters are added by
 * picking a kind from a dropdown, restored at startup from user settings as alternating kind-name
 * and JSON entries, and stored again on dispose or as named memories. Apply asks every enabled
 * filter to accept its input, then locks those filters from editing, and Detach unlocks them.
 * Static events on FilterBase route remove, enable and inverse changes from any filter to this
 * view model. That view model raises FilterChanged when a change affects the current result.
 */
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// IsValid enables a filter, IsInverse flips its result, and IsEditable is cleared while the
    /// filter is applied.
    /// </summary>
    abstract class FilterBase : DisposableBase
    {
        public ReactivePropertySlim<bool> IsValid { get; } = new ReactivePropertySlim<bool>(true);
        public ReactivePropertySlim<bool> IsInverse { get; } = new ReactivePropertySlim<bool>();
        public ReactivePropertySlim<bool> IsEditable { get; } = new ReactivePropertySlim<bool>(true);
        [JsonIgnore] public ReactiveCommand RemoveCommand { get; } = new ReactiveCommand();
        [JsonIgnore] public FilterKinds Kind { get; set; }

        /// <summary>
        /// These events are static, so one subscription receives them from every filter instance.
        /// </summary>
        public static event Action<FilterBase> RemoveRequest = b => { };
        public static event Action<FilterBase> ValidChanged = b => { };
        public static event Action<FilterBase> InverseChanged = b => { };

        public FilterBase()
        {
            RemoveCommand.Subscribe(() => RemoveRequest(this));
            IsValid.PropertyChanged += (_, __) => ValidChanged(this);
            IsInverse.PropertyChanged += (_, __) => InverseChanged(this);
        }
        public abstract bool IsFiltered(ItemModel item);
        /// <summary>
        /// A false result keeps the filter from being applied.
        /// </summary>
        public abstract bool Apply();
    }
    /// <summary>
    /// A memory holds the filters as (kind name, JSON) pairs, together with the item kind and the
    /// coupling mode.
    /// </summary>
    class FilterViewModel : MemoryManager<((string, string)[], ItemKinds, CouplingModes)>
    {
        public FontModel Font => Setting.FontOption[FontKind.ダイアログ];

        public event Action FilterChanged = () => { };

        /// <summary>
        /// Entry 0 is a placeholder that means nothing is chosen, so a real kind is picked only at
        /// an index above 0.
        /// </summary>
        public string[] KindList { get; } = Enum.GetNames(typeof(FilterKinds)).Prepend(" ー選択して下さいー").ToArray();
        public ReactivePropertySlim<int> FilterKindIndex { get; } = new ReactivePropertySlim<int>();

        public Array ItemKindList { get; } = Enum.GetValues(typeof(ItemKinds));
        public ReactivePropertySlim<ItemKinds> ItemKind { get; }
            = new ReactivePropertySlim<ItemKinds>((ItemKinds)Setting.User.Filter_ItemKind);

        public Array CouplingList { get; } = Enum.GetValues(typeof(CouplingModes));
        public ReactivePropertySlim<CouplingModes> CouplingMode { get; }
          = new ReactivePropertySlim<CouplingModes>((CouplingModes)Setting.User.Filter_CouplingMode);

        public ReactivePropertySlim<bool> IsApplied { get; } = new ReactivePropertySlim<bool>();
        public ObservableCollection<FilterBase> FilterList { get; } = new ObservableCollection<FilterBase>();
        public ReactiveCommand ClearCommand { get; }
        public ReactiveCommand ApplyCommand { get; }
        public ReactiveCommand DetachCommand { get; }

        public FilterViewModel() : base("Setting\\Filter")
        {
            FilterBase.RemoveRequest += RemoveFilter;
            FilterBase.ValidChanged += OnValidChanged;
            FilterBase.InverseChanged += OnInverseChanged;
            FilterKindIndex.PropertyChanged += (_, __) => AddFilter();
            ItemKind.PropertyChanged += (_, __) => FilterParamChanged();
            CouplingMode.PropertyChanged += (_, __) => FilterParamChanged();
            SaveMemoryCommand.Subscribe(() => SaveMemory(
                (FilterList.Select(x => (x.Kind.ToString(), JsonConvert.SerializeObject(x))).ToArray(), ItemKind.Value, CouplingMode.Value)));

            // The stored array alternates kind and JSON, so the loop steps by two and ignores a
            // lone trailing entry: with five entries it reads pairs 0–1 and 2–3 and skips 4. Any
            // failure is swallowed, and filters loaded before the failure stay in the list.
            if (Setting.User.TryLoadArray(GetType().Name, out var filters))
            {
                try
                {
                    for (int i = 0; i < filters.Length - 1; i += 2)
                    {
                        DeserializeFilter(filters[i], filters[i + 1]);
                    }
                }
                catch { }
            }

            ClearCommand = new ReactiveCommand();
            ClearCommand.Subscribe(Clear);
            // Apply is enabled only while the filters are not applied, and Detach only while they
            // are.
            ApplyCommand = IsApplied.Select(x => !x).ToReactiveCommand();
            ApplyCommand.Subscribe(Apply);
            DetachCommand = IsApplied.ToReactiveCommand();
            DetachCommand.Subscribe(Detach);
        }
        public void Show()
        {
            Setting.ShowFilter.Value = true;
        }
        /// <summary>
        /// Returns true when the item passes. Without an applied state every item passes. When
        /// every filter is disabled, or the list is empty, every item of the chosen kind passes.
        /// Each enabled filter's result is XORed with its inverse flag: a matching filter with
        /// IsInverse set gives true ^ true = false. AND requires every filter to pass, and any
        /// other mode requires one.
        /// </summary>
        public bool IsFiltered(ItemModel item)
        {
            if (IsApplied.Value == false)
            {
                return true;
            }
            if (ItemKind.Value == ItemKinds.ファイル && item.IsFolder)
            {
                return false;
            }
            if (ItemKind.Value == ItemKinds.フォルダ && !item.IsFolder)
            {
                return false;
            }
            if (FilterList.All(x => x.IsValid.Value == false))
            {
                return true;
            }
            return CouplingMode.Value switch
            {
                CouplingModes.AND => FilterList.Where(x => x.IsValid.Value).All(x => x.IsInverse.Value ^ x.IsFiltered(item)),
                _ => FilterList.Where(x => x.IsValid.Value).Any(x => x.IsInverse.Value ^ x.IsFiltered(item))
            };
        }
        /// <summary>
        /// Runs on every index change, including the reset to 0 at the end. That reset re-enters
        /// this method and does nothing. The chosen display name is parsed back to the enum to
        /// select the concrete filter type.
        /// </summary>
        private async void AddFilter()
        {
            FilterBase? filter = null;
            if (FilterKindIndex.Value > 0)
            {
                await Function.Sleep(100);
                if (Enum.TryParse(KindList[FilterKindIndex.Value], out FilterKinds kind))
                {
                    switch (kind)
                    {
                        case FilterKinds.ファイル名: filter = new NameFilterViewModel(); break;
                        case FilterKinds.属性: filter = new AttributeFilterViewModel(); break;
                        case FilterKinds.ファイルサイズ: filter = new FileSizeFilterViewModel(); break;
                        case FilterKinds.日時: filter = new DateFilterViewModel(); break;
                        case FilterKinds.画像サイズ: filter = new ImageSizeFilterViewModel(); break;
                    }
                    if(filter != null)
                    {
                        FilterList.Add(filter);
                    }
                }
                FilterKindIndex.Value = 0;
            }
        }
        /// <summary>
        /// Unknown kind names are skipped and JSON errors are swallowed. A restored filter is made
        /// editable because its saved state may still be locked from an applied session.
        /// </summary>
        private void DeserializeFilter(string kind_str, string data_str)
        {
            if (Enum.TryParse(kind_str, out FilterKinds kind) == false)
            {
                return;
            }
            FilterBase? filter = null;
            try
            {
                switch (kind)
                {
                    case FilterKinds.ファイル名: filter = JsonConvert.DeserializeObject<NameFilterViewModel>(data_str); break;
                    case FilterKinds.属性: filter = JsonConvert.DeserializeObject<AttributeFilterViewModel>(data_str); break;
                    case FilterKinds.ファイルサイズ: filter = JsonConvert.DeserializeObject<FileSizeFilterViewModel>(data_str); break;
                    case FilterKinds.日時: filter = JsonConvert.DeserializeObject<DateFilterViewModel>(data_str); break;
                    case FilterKinds.画像サイズ: filter = JsonConvert.DeserializeObject<ImageSizeFilterViewModel>(data_str); break;
                }
                if (filter != null)
                {
                    filter.IsEditable.Value = true;
                    FilterList.Add(filter);
                }
            }
            catch { }
        }
        private void RemoveFilter(FilterBase filter)
        {
            if(filter.IsValid.Value) FilterChanged();
            FilterList.Remove(filter);
            if(IsApplied.Value)
            {
                // Removing the last filter while applied turns the applied state off.
                if(FilterList.Any() == false)
                {
                    IsApplied.Value = false;
                    FilterChanged();
                }
                else
                {
                    if (filter.IsValid.Value) FilterChanged();
                }
            }
        }
        private void FilterParamChanged()
        {
            if (IsApplied.Value) FilterChanged();
        }
        private void Apply()
        {
            // Any stops at the first rejection. With enabled filters A, B and C, where B rejects,
            // only A and B run Apply, and nothing is locked.
            if (FilterList.Where(x => x.IsValid.Value).Any(x => x.Apply() == false))
            {
                return;
            }
            IsApplied.Value = true;
            foreach (var filter in FilterList.Where(x => x.IsValid.Value))
            {
                filter.IsEditable.Value = false;
            }
            FilterChanged();
        }
        private void Clear()
        {
            // The applied state is kept, so an applied empty list lets every item of the chosen
            // kind pass.
            FilterList.Clear();
            if(IsApplied.Value) FilterChanged();
        }
        protected override void CallMemory()
        {
            // Setting the item kind and coupling mode here raises FilterChanged through
            // FilterParamChanged when the filters are applied.
            MemoryName.Value = SelectedMemory.Value.Item1;
            var (filters, item_kind, coupling) = SelectedMemory.Value.Item2;
            ItemKind.Value = item_kind;
            CouplingMode.Value = coupling;
            // Recalled filters replace the list. An applied state is applied again to the new
            // filters, and stays off if one of them is rejected.
            FilterList.Clear();
            foreach (var (kind, data) in filters)
            {
                DeserializeFilter(kind, data);
            }
            if (IsApplied.Value)
            {
                Detach();
                Apply();
            }
        }
        /// <summary>
        /// Unlocks every filter, including disabled ones.
        /// </summary>
        private void Detach()
        {
            IsApplied.Value = false;
            foreach (var filter in FilterList)
            {
                filter.IsEditable.Value = true;
            }
            FilterChanged();
        }
        /// <summary>
        /// Enabling a filter while applied runs its Apply. If Apply rejects, IsValid is set back to
        /// false. That change re-enters this handler through the false branch, which makes the
        /// filter editable and raises FilterChanged.
        /// </summary>
        private void OnValidChanged(FilterBase filter)
        {
            if (IsApplied.Value)
            {
                if (filter.IsValid.Value)
                {
                    if (filter.Apply())
                    {
                        filter.IsEditable.Value = false;
                        FilterChanged();
                    }
                    else
                    {
                        filter.IsValid.Value = false;
                    }
                }
                else
                {
                    filter.IsEditable.Value = true;
                    FilterChanged();
                }
            }
        }
        private void OnInverseChanged(FilterBase filter)
        {
            // The inverse flag only changes the result for an enabled filter while the filters are
            // applied.
            if (IsApplied.Value && filter.IsValid.Value)
            {
                FilterChanged();
            }
        }
        protected override void Clearance(bool disposing)
        {
            if(disposing)
            {
                // Writes the same flat kind/JSON array that the constructor reads back, together
                // with the item kind and the coupling mode.
                Setting.User.Filter_ItemKind = (int)ItemKind.Value;
                Setting.User.Filter_CouplingMode = (int)CouplingMode.Value;
                Setting.User.StoreArray(GetType().Name, FilterList.SelectMany(x => new[] { x.Kind.ToString(), JsonConvert.SerializeObject(x) }).ToArray());
            }
        }
    }
}
