using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace Entities.DeviceOriented
{
    /// <summary>
    /// Хранит настройки архива
    /// </summary>
    public sealed class ArchiveSettingsOld : Singleton<ArchiveSettingsOld>
    {
        /// <summary>
        /// Конструктор
        /// </summary>
        private ArchiveSettingsOld()
        {
            //десериализуем имя директории из файла
            RestoreArchiveSettings();
        }

        /// <summary>
        /// Имя директории, в которую сохраняются записи  с устройства
        /// </summary>
        private string _recordsDirectory;
        private const string ArchiveSettingsFileName = "archivesettings.bin";

        /// <summary>
        /// If the file is missing, or it names a directory that no longer exists, RecordsDirectory
        /// stays null.
        /// </summary>
        private void RestoreArchiveSettings()
        {
            if (!File.Exists(ArchiveSettingsFileName))
                return;
            string archiveSettingsString;
            // The file name is relative, so it is resolved against the process current directory.
            using (var fileStream = new FileStream(ArchiveSettingsFileName, FileMode.Open, FileAccess.Read))
            {
                var binFormatter = new BinaryFormatter();
                //в файле допускается только строка
                binFormatter.Binder = new StringOnlyBinder();
                archiveSettingsString = (string)(binFormatter.Deserialize(fileStream));
            }
            if (Directory.Exists(archiveSettingsString))
                _recordsDirectory = archiveSettingsString;
        }

        ///<summary>
        ///Имя директории, в которую сохраняются записи  с устройства
        ///</summary>
        public string RecordsDirectory
        {
            get
            {
                return _recordsDirectory;
            }
            set
            {
                // Setting the value creates the directory if it does not exist, then saves the
                // setting to disk at once.
                if (!Directory.Exists(value))
                    Directory.CreateDirectory(value);
                _recordsDirectory = value;
                //сериализуем запись на диск
                SaveArchiveSettings();
            }
        }

        private void SaveArchiveSettings()
        {
            //записываем результат в файл
            using (var ms = new MemoryStream())
            {
                var binFormatter = new BinaryFormatter();
                //сериализуем строку в формате BinaryFormatter
                binFormatter.Serialize(ms, RecordsDirectory);
                // The serialized bytes are copied out of the memory stream before the file is
                // opened, then the file is overwritten with FileMode.Create.
                var ar = new byte[ms.Length];
                ms.Position = 0;
                ms.Read(ar, 0, ar.Length);
                using (FileStream saveStream = new FileStream(ArchiveSettingsFileName, FileMode.Create))
                    saveStream.Write(ar, 0, ar.Length);
            }
        }

        /// <summary>
        /// Запрещает десериализацию любых типов, кроме строки
        /// </summary>
        private sealed class StringOnlyBinder : SerializationBinder
        {
            public override Type BindToType(string assemblyName, string typeName)
            {
                if (typeName == typeof(string).FullName)
                    return typeof(string);
                throw new SerializationException("Недопустимый тип в файле настроек архива: " + typeName);
            }
        }
    }
}
