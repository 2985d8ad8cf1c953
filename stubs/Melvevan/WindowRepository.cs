// Stand-in for the workstation's window-preset repository (Melvevan.WS.Service): presets kept in a JSON file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Melvevan.WS.Model;

namespace Melvevan.WS.Service
{
    public class DefaultWindowRepository : IDefaultWindowRepository
    {
        private static readonly object Gate = new object();
        private readonly string _file;

        public DefaultWindowRepository() : this(FilePaths.WindowPresetsFile) { }
        public DefaultWindowRepository(string file) { _file = file; }

        public IEnumerable<WWWLModel> GetDefaultWindows()
        {
            // The first entry stands for the image's own window; the list shows each shortcut after the name.
            var list = new List<WWWLModel> { new WWWLModel { Id = "0", Name = "Default", WW = "NaN", WL = "NaN", ShortcutKey = "" } };
            foreach (var m in Load())
            {
                if (!string.IsNullOrEmpty(m.ShortcutKey)) m.Name += " (" + m.ShortcutKey + ")";
                list.Add(m);
            }
            list.Add(new WWWLModel { Id = WWWLModel.SettingId, Name = "Settings...", WW = "NaN", WL = "NaN", ShortcutKey = "" });
            return list;
        }

        public WWWLModel SaveWindow(WWWLModel model)
        {
            lock (Gate)
            {
                var list = Load();
                var saved = new WWWLModel { Id = model.Id, Name = model.Name?.Trim(), WW = model.WW, WL = model.WL, ShortcutKey = model.ShortcutKey ?? "" };
                if (string.IsNullOrEmpty(saved.Id) || saved.Id == "-1")
                    saved.Id = (list.Select(m => int.TryParse(m.Id, out int i) ? i : 0).DefaultIfEmpty(0).Max() + 1).ToString();
                int at = list.FindIndex(m => m.Id == saved.Id);
                if (at >= 0) list[at] = saved; else list.Add(saved);
                Store(list);
                return new WWWLModel { Id = saved.Id, Name = saved.Name, WW = saved.WW, WL = saved.WL, ShortcutKey = saved.ShortcutKey };
            }
        }

        public void DeleteWindow(string id)
        {
            lock (Gate)
            {
                var list = Load();
                list.RemoveAll(m => m.Id == id);
                Store(list);
            }
        }

        private List<WWWLModel> Load()
        {
            lock (Gate)
            {
                var list = File.Exists(_file) ? JsonSerializer.Deserialize<List<WWWLModel>>(File.ReadAllText(_file)) : null;
                return (list ?? new List<WWWLModel>()).OrderBy(m => int.TryParse(m.Id, out int i) ? i : int.MaxValue).ToList();
            }
        }

        private void Store(List<WWWLModel> list)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file)));
            File.WriteAllText(_file, JsonSerializer.Serialize(list, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}
