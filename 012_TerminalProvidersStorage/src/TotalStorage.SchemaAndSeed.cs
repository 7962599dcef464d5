using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Formatters.Binary;
using Newtonsoft.Json;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Storage
{
    public partial class TotalStorage
    {
        /// <summary>
        /// Схема БД (WorkDir/schema/имя.sql): из нее строятся шаблоны имя.sqlite в WorkDir и в текущей папке (заново, если схема новее),
        /// с которых восстанавливаются испорченные БД, и из шаблонов - недостающие рабочие БД в ../Data
        /// (Advertising2 копирует в Data/Remote сам конструктор).
        /// </summary>
        private void CreateFromSchema(string dataDir)
        {
            Directory.CreateDirectory(dataDir + "/BackUp");
            Directory.CreateDirectory(Directory.GetParent(WorkDir).FullName + "/Data/Remote");
            Directory.CreateDirectory(WorkDir + "/ReserveCopies");
            foreach (var name in new[] { "Payments", "Settings", "Dictionaries", "Advertising", "Advertising2" })
            {
                var schema = WorkDir + "/schema/" + name + ".sql";
                // Шаблоны ищутся и в WorkDir, и в текущей папке (восстановление Advertising)
                foreach (var dir in new[] { WorkDir, Environment.CurrentDirectory }.Distinct())
                {
                    var path = dir + "/" + name + ".sqlite";
                    if (File.Exists(schema) && (!File.Exists(path) || File.GetLastWriteTimeUtc(path) < File.GetLastWriteTimeUtc(schema)))
                    {
                        File.Delete(path);
                        new SQLiteDbProvider("Uri=file:" + path).UpdateDB(File.ReadAllText(schema).Split(';').Where(x => x.Trim().Length > 0).ToArray());
                        Logs.DataBase.Info("Создан шаблон БД {0} по схеме", path);
                    }
                }
                var template = WorkDir + "/" + name + ".sqlite";
                if (name != "Advertising2" && File.Exists(template) && !File.Exists(dataDir + "/" + name + ".sqlite"))
                    File.Copy(template, dataDir + "/" + name + ".sqlite");
            }
        }

        /// <summary>
        /// БД Settings создана при этом запуске
        /// </summary>
        private bool _newSettings;

        /// <summary>
        /// Начальные настройки новой БД Settings: WorkDir/seed/Ключ.json, где Ключ - имя типа Terminal.Entities,
        /// сохраняются через SettingsData.Store. WrapperIP.json - словарь адресов; он сохраняется как WrapperIP
        /// (Base64 BinaryFormatter), в том виде, в котором его читает ApplicationConfig. Запускается после
        /// создания Instance: Store пишет резервные копии в Instance.WorkDir.
        /// </summary>
        private void SeedSettings()
        {
            if (!_newSettings || !Directory.Exists(WorkDir + "/seed"))
                return;
            foreach (var file in Directory.GetFiles(WorkDir + "/seed", "*.json"))
            {
                var key = Path.GetFileNameWithoutExtension(file);
                try
                {
                    object data;
                    if (key == "WrapperIP")
                    {
                        using (var stream = new MemoryStream())
                        {
                            new BinaryFormatter().Serialize(stream, JsonConvert.DeserializeObject<Dictionary<string, IP_address>>(File.ReadAllText(file)));
                            data = new WrapperIP { Body = Convert.ToBase64String(stream.ToArray()) };
                        }
                    }
                    else
                        data = JsonConvert.DeserializeObject(File.ReadAllText(file), typeof(WrapperIP).Assembly.GetType("Terminal.Entities." + key, true));
                    typeof(SettingsDataStorage).GetMethod("Store").MakeGenericMethod(data.GetType()).Invoke(SettingsData, new[] { data });
                }
                catch (Exception ex)
                {
                    Logs.DataBase.Error("Не удалось сохранить начальную настройку {0}: {1}", key, ex.ToString());
                }
            }
        }
    }
}
