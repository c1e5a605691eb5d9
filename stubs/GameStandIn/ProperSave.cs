// Stand-in for the ProperSave mod, written from the plug-in's calls: saving gathers every mod's data
// through SaveFile.OnGatherSaveData into a file beside the run's own fields; loading reads the file back,
// and once the game has started the saved run, Loading.OnLoadingEnded hands the file to the mods.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProperSave
{
    public sealed class SaveFile
    {
        public static event Action<Dictionary<string, object>> OnGatherSaveData;
        /// <summary>The run's own fields (difficulty, mode, scene), written by the game program.</summary>
        internal readonly Dictionary<string, string> run = new Dictionary<string, string>();
        readonly Dictionary<string, string> modded = new Dictionary<string, string>();

        public T TryGetModdedData<T>(string key) => modded.TryGetValue(key, out var value) ? (T)Convert.ChangeType(value, typeof(T)) : default;

        /// <summary>Writes one "section key value" line per field, tab-separated.</summary>
        internal void Write(string path)
        {
            var data = new Dictionary<string, object>();
            OnGatherSaveData?.Invoke(data);
            foreach (var p in data) modded[p.Key] = Convert.ToString(p.Value, System.Globalization.CultureInfo.InvariantCulture);
            File.WriteAllLines(path, run.Select(p => "run\t" + p.Key + "\t" + p.Value).Concat(modded.Select(p => "mod\t" + p.Key + "\t" + p.Value)));
        }
        internal static SaveFile Read(string path)
        {
            var file = new SaveFile();
            foreach (var parts in File.ReadAllLines(path).Select(l => l.Split('\t')).Where(p => p.Length == 3))
                (parts[0] == "run" ? file.run : file.modded)[parts[1]] = parts[2];
            return file;
        }
    }

    public static class Loading
    {
        public static event Action<SaveFile> OnLoadingEnded;
        internal static void Ended(SaveFile file) => OnLoadingEnded?.Invoke(file);
    }
}
