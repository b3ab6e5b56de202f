// Stand-in for the game's Song Setup menu (difficulty select) and its navigation: the menu builds
// its cards and modifier toggles under a container, as the game lays them out, and nothing is
// drawn. Only the members that the plug-in, the example and the tests call; written from those
// callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using YARG.Core.Game;
using YARG.Localization;
using YARG.Menu.Navigation;
using YARG.Player;
using Object = UnityEngine.Object;

namespace YARG.Menu.Navigation
{
    public class NavigatableBehaviour : MonoBehaviour
    {
        internal bool Selected;

        /// <summary>What pressing the item does.</summary>
        public virtual void Confirm()
        {
        }

        protected virtual string Label => name;

        /// <summary>The item as the menu shows it, the selected one marked.</summary>
        public override string ToString() => (Selected ? "> " : "  ") + Label;
    }

    public class NavigationGroup : MonoBehaviour
    {
        private readonly List<NavigatableBehaviour> _navigatables = new();

        public void AddNavigatable(NavigatableBehaviour navigatable) => _navigatables.Add(navigatable);

        public void RemoveNavigatable(NavigatableBehaviour navigatable) => _navigatables.Remove(navigatable);

        public void SelectFirst()
        {
            for (int i = 0; i < _navigatables.Count; i++)
            {
                _navigatables[i].Selected = i == 0;
            }
        }

        internal void ClearNavigatables() => _navigatables.Clear();
    }
}

namespace YARG.Menu.DifficultySelect
{
    /// <summary>A card of the main menu: a header over a body.</summary>
    public class DifficultyItem : NavigatableBehaviour
    {
        private TextMeshProUGUI _header;
        private TextMeshProUGUI _body;
        private Action _onConfirm;

        private void Awake()
        {
            _header = CreateText("Header");
            _body = CreateText("Body");
        }

        private TextMeshProUGUI CreateText(string textName)
        {
            var textObject = new GameObject(textName);
            textObject.transform.SetParent(transform);
            return textObject.AddComponent<TextMeshProUGUI>();
        }

        internal void Initialize(string header, string body, Action onConfirm)
        {
            _header.text = header;
            _body.text = body;
            _onConfirm = onConfirm;
        }

        public override void Confirm() => _onConfirm?.Invoke();

        protected override string Label => string.IsNullOrEmpty(_body.text) ? _header.text : $"{_header.text}: {_body.text}";
    }

    /// <summary>An on/off toggle of the modifier menu.</summary>
    public class ModifierItem : NavigatableBehaviour
    {
        private string _text;
        private bool _active;
        private Action<bool> _onToggle;

        public void Initialize(string text, bool active, Action<bool> onToggle)
        {
            _text = text;
            _active = active;
            _onToggle = onToggle;
        }

        public override void Confirm()
        {
            _active = !_active;
            _onToggle?.Invoke(_active);
        }

        protected override string Label => $"[{(_active ? "x" : " ")}] {_text}";
    }

    public class DifficultySelectMenu : MonoBehaviour
    {
        private static readonly Modifier[] DrumsModifiers = { Modifier.NoKicks, Modifier.NoDynamics };

        // Set in the game's scene; made here.
        private Transform _container;
        private NavigationGroup _navGroup;
        private ModifierItem _modifierItemPrefab;
        private DifficultyItem _difficultyItemPrefab;
        private int _playerIndex;

        private void Awake()
        {
            _container = new GameObject("Container").transform;
            _container.SetParent(transform);
            _navGroup = gameObject.AddComponent<NavigationGroup>();
            _modifierItemPrefab = new GameObject("ModifierItem").AddComponent<ModifierItem>();
            _difficultyItemPrefab = new GameObject("DifficultyItem").AddComponent<DifficultyItem>();
        }

        /// <summary>The shown items, top to bottom.</summary>
        public IEnumerable<NavigatableBehaviour> Items =>
            Enumerable.Range(0, _container.childCount).Select(i => _container.GetChild(i).GetComponent<NavigatableBehaviour>());

        private YargProfile Profile => PlayerContainer.Players.ElementAtOrDefault(_playerIndex)?.Profile;

        /// <summary>Opens Song Setup for that player on the main menu.</summary>
        public void Open(int playerIndex)
        {
            _playerIndex = playerIndex;
            CreateMainMenu();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateMainMenu()
        {
            Clear();
            var modifiers = Profile?.CurrentModifiers ?? Modifier.None;
            var names = DrumsModifiers.Where(m => modifiers.HasFlag(m)).Select(Localize.ToLocalizedName).ToList();
            AddCard(Localize.Key("Menu.DifficultySelect", "Instrument"), "Drums", null);
            AddCard(Localize.Key("Menu.DifficultySelect", "Difficulty"), "Expert", null);
            AddCard(Localize.Key("Menu.DifficultySelect", "Modifiers"),
                names.Count == 0 ? Localize.ToLocalizedName(Modifier.None) : string.Join("\n", names), CreateModifierMenu);
            _navGroup.SelectFirst();
        }

        /// <summary>A toggle for each modifier of the instrument, then Back at the bottom.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void CreateModifierMenu()
        {
            Clear();
            var profile = Profile;
            foreach (var modifier in DrumsModifiers)
            {
                var item = Object.Instantiate(_modifierItemPrefab, _container);
                item.Initialize(Localize.ToLocalizedName(modifier), profile != null && profile.CurrentModifiers.HasFlag(modifier), active =>
                {
                    if (profile != null)
                    {
                        profile.CurrentModifiers = active ? profile.CurrentModifiers | modifier : profile.CurrentModifiers & ~modifier;
                    }
                });
                _navGroup.AddNavigatable(item);
            }

            AddCard(Localize.Key("Menu.Common", "Back"), string.Empty, CreateMainMenu);
            _navGroup.SelectFirst();
        }

        private void AddCard(string header, string body, Action onConfirm)
        {
            var card = Object.Instantiate(_difficultyItemPrefab, _container);
            card.Initialize(header, body, onConfirm);
            _navGroup.AddNavigatable(card);
        }

        private void Clear()
        {
            while (_container.childCount > 0)
            {
                Object.Destroy(_container.GetChild(0).gameObject);
            }

            _navGroup.ClearNavigatables();
        }
    }
}
