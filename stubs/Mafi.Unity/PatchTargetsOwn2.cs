// Stand-in for the host game (not the game's code): the members that the mod's mine tower area
// colour, mine tower inspector and recipe display patches reach.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mafi.Core.Buildings.Mine;
using Mafi.Core.Products;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;

namespace Mafi.Unity.Mine
{
    /// <summary>Draws the mining area of every mine tower, each in its own colour.</summary>
    public partial class TowerAreasRenderer
    {
        public static readonly Color DEFAULT_AREA_COLOR = new Color(0.31f, 0.55f, 1f);

        private readonly MineTowersManager m_towersManager;
        private readonly Dictionary<MineTower, Color> m_areaColors = new Dictionary<MineTower, Color>();

        public TowerAreasRenderer(MineTowersManager towersManager) { m_towersManager = towersManager; }

        public IReadOnlyList<MineTower> Towers => m_towersManager.Towers;

        /// <summary>The colour the tower's area is drawn in; computed on first draw, kept until updated.</summary>
        public Color AreaColorOf(MineTower tower)
        {
            if (!m_areaColors.TryGetValue(tower, out Color color))
                m_areaColors[tower] = color = GetAreaColor(tower);
            return color;
        }

        public void UpdateAreaColor(MineTower tower) => m_areaColors[tower] = GetAreaColor(tower);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Color GetAreaColor(MineTower tower) => DEFAULT_AREA_COLOR;
    }
}

namespace Mafi.Unity.Ui.Inspectors
{
    /// <summary>The window shown for the selected mine tower.</summary>
    public partial class MineTowerInspector : EntityInspectorBase
    {
        public MineTowerInspector() { }

        public MineTower? Entity { get; private set; }

        public void SetEntity(MineTower tower) { Entity = tower; Activate(); } // host-only
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>Shows a recipe: its input products on the left, its output products on the right.</summary>
    public partial class RecipeDisplay : UiComponent
    {
        public IReadOnlyList<ProductProto> Left { get; private set; } = new ProductProto[0];
        public IReadOnlyList<ProductProto> Right { get; private set; } = new ProductProto[0];

        public void SetRecipe(IReadOnlyList<ProductProto> inputs, IReadOnlyList<ProductProto> outputs)
        {
            Left = inputs;
            Right = outputs;
        }
    }
}
