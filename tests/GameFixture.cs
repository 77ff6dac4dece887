using System;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// A game root in a temporary folder, the plug-ins loaded once through the chainloader as the
    /// host loads them (patches are process-wide), and a world started as the host does.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "addons-tests-" + Guid.NewGuid().ToString("N"));
        public static readonly System.Collections.Generic.List<string> Log = new System.Collections.Generic.List<string>();

        public GameFixture()
        {
            Paths.SetGameRoot(Root, "valheim");
            BepInEx.Logging.Logger.LogWritten += Log.Add;
            UnityEngine.Debug.Sink = Log.Add;
            Chainloader.LoadPlugins(AppContext.BaseDirectory, Paths.ProcessName);
            NewWorld();
        }

        /// <summary>Ends the running world and starts another for a new character.</summary>
        public static Player NewWorld(PlayerProfile profile = null)
        {
            GameWorld.End();
            var player = GameWorld.Start(Root, false, profile);
            for (int i = 0; i < 3; i++) Engine.Frame(0.1f);
            return player;
        }

        public void Dispose() => GameWorld.End();
    }

    [CollectionDefinition("Game")]
    public sealed class GameCollection : ICollectionFixture<GameFixture> { }
}
