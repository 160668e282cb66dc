using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using ImageResizer.Core;

namespace ImageResizer.App
{
    /// <summary>
    /// Настройки окна, сохранённые между запусками. Хранятся рядом с остальными
    /// пользовательскими данными, поэтому, как всё остальное приложение, пишутся в
    /// %APPDATA% и не тащат за собой права администратора.
    /// </summary>
    [DataContract]
    public sealed class AppSettings
    {
        /// <summary>
        /// These defaults are used for a new settings file and for any load that fails.
        /// </summary>
        [DataMember] public OutputFormat Format { get; set; } = OutputFormat.Png;
        [DataMember] public int JpegQuality { get; set; } = 90;

        /// <summary>
        /// The default is the first enum value, since no initialiser is given.
        /// </summary>
        [DataMember] public ResizeMode Mode { get; set; }
        [DataMember] public double CornerRadiusPixels { get; set; } = 0;
        [DataMember] public bool UsePercentUnits { get; set; } = false;
        [DataMember] public bool AspectLockEnabled { get; set; } = true;

        /// <summary>
        /// The path is rebuilt on every access and is never cached.
        /// </summary>
        private static string FilePath =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                         "ImageResizer", "settings.json");

        public static AppSettings Load() => Load(FilePath);

        /// <summary>Как <see cref="Load()"/>, но из явного пути — чтобы проверялось без настоящего
        /// пользовательского профиля.</summary>
        public static AppSettings Load(string filePath)
        {
            try
            {
                if (!File.Exists(filePath))
                {
                    return new AppSettings();
                }

                // The serializer does not run property initialisers, so any members missing from
                // the JSON get CLR defaults such as 0 instead of the values declared above.
                using (var stream = new FileStream(filePath, FileMode.Open, FileAccess.Read))
                {
                    // Файл может быть изменён вручную или другой программой, поэтому значения
                    // после чтения приводятся к допустимому диапазону.
                    var settings = (AppSettings)new DataContractJsonSerializer(typeof(AppSettings)).ReadObject(stream) ?? new AppSettings();
                    // The radius is clamped to 0..128 and the quality to 1..100. For example, a
                    // hand-edited quality of 150 becomes 100 and -5 becomes 1.
                    settings.CornerRadiusPixels = Math.Max(0, Math.Min(128, settings.CornerRadiusPixels));
                    settings.JpegQuality = Math.Max(1, Math.Min(100, settings.JpegQuality));
                    return settings;
                }
            }
            catch (Exception)
            {
                // Отсутствующий или повреждённый файл; запуску настройки не нужны.
                return new AppSettings();
            }
        }

        public void Save() => Save(FilePath);

        /// <summary>Как <see cref="Save()"/>, но в явный путь — см. <see cref="Load(string)"/>.</summary>
        public void Save(string filePath)
        {
            try
            {
                // This creates the ImageResizer folder on first save. It does nothing if the
                // folder already exists.
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));

                // FileMode.Create truncates the file, so a failed write can leave it partial; Load
                // then falls back to defaults.
                using (var stream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
                {
                    new DataContractJsonSerializer(typeof(AppSettings)).WriteObject(stream, this);
                }
            }
            catch (Exception)
            {
                // Не удалось сохранить настройки — работе приложения это не мешает.
            }
        }
    }
}
