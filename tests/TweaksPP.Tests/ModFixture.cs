using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using TweaksPP;
using UnityEngine;
using UnityEngine.UIElements;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TweaksPP.Tests
{
    internal static class TestSettingsFolder
    {
        // Before any mod type is touched: settings go to a temporary folder.
        [ModuleInitializer]
        internal static void Init()
        {
            string dir = Path.Combine(Path.GetTempPath(), "tweakspp-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        }
    }

    /// <summary>The mod loaded once per run, as example/ loads it, with a few seconds of game time run.</summary>
    public sealed class ModFixture
    {
        public ModHost Host { get; }
        public TweaksPPManager Manager => TweaksPPManager.Instance;
        public TweaksPPWindow Window => Manager.Window;

        public ModFixture()
        {
            Host = new ModHost();
            // Another mod registers its HUD element before the layout exists (J25's queue).
            Host.Load("Test save", r => r.Resolve<TweaksPPManager>()
                .RegisterExternalHudElement("earlyMod_panel", "Early mod panel", new VisualElement()));
            Host.Run(3f);
        }

        public T Resolve<T>() => Host.Resolver.Resolve<T>();
        public void Run(float seconds) => Host.Run(seconds);
    }

    [CollectionDefinition("Mod")]
    public sealed class ModCollection : ICollectionFixture<ModFixture> { }

    /// <summary>What a player does with the UI: find a control by the text beside it and click it.</summary>
    public static class Ui
    {
        public static IEnumerable<UiComponent> All(UiComponent root) =>
            new[] { root }.Concat(root.AllChildren.SelectMany(All));

        /// <summary>The first T in the row that shows <paramref name="label"/>.</summary>
        public static T Near<T>(UiComponent root, string label) where T : UiComponent =>
            All(root).Where(c => c.AllChildren.Any(l => l is Label x && x.Text == label))
                .SelectMany(r => r.AllChildren.OfType<T>()).First();

        /// <summary>The first element that has a label <paramref name="label"/> among its children: a settings row.</summary>
        public static UiComponent RowOf(UiComponent root, string label) =>
            All(root).First(c => c.AllChildren.Any(l => l is Label x && x.Text == label));

        /// <summary>Clicks the stepper's "+" or "-" in the row that shows <paramref name="label"/>.</summary>
        public static void Step(UiComponent root, string label, string sign, int times = 1)
        {
            for (int i = 0; i < times; i++) Click(Button(RowOf(root, label), sign));
        }

        public static ButtonText Button(UiComponent root, string text) =>
            All(root).OfType<ButtonText>().First(b => b.Text == text);

        public static void Click(UiComponent c) => c.RootElement.SendEvent(new ClickEvent());

        /// <summary>Clicks the settings-tab toggle next to <paramref name="label"/> until it shows <paramref name="on"/>.</summary>
        public static void SetToggle(UiComponent root, string label, bool on)
        {
            Toggle t = Near<Toggle>(root, label);
            if (t.IsOn != on) Click(t);
        }
    }
}
