/*
 * Holds every interface text as a Russian constant: status line texts, error titles, load, preview
 * and save messages, size units and labels for the about window.
 */
namespace ImageResizer.App
{
    /// <summary>
    /// Тексты интерфейса. Ключи сообщений из MainViewModel.ReportMessage совпадают с именами
    /// полей.
    /// </summary>
    public static class Strings
    {
        public const string StatusEmpty = "Откройте, вставьте или перетащите изображение";
        public const string StatusBusy = "Обработка…";
        public const string StatusReady = "Готово";
        public const string StatusSaved = "Файл сохранён";
        public const string StatusError = "Ошибка";
        /// <summary>
        /// Warns that the image is being enlarged and quality may drop.
        /// </summary>
        public const string UpscaleWarning = "Изображение увеличивается: качество может снизиться";
        /// <summary>
        /// Shown in the status line for size text that is not a whole number from 1 to 20000.
        /// MainViewModelTests compares StatusText with it.
        /// </summary>
        public const string InvalidSizeInput = "Введите размер целым числом от 1 до 20000 пикселей";

        /// <summary>
        /// Titles for the error area, one for each stage: opening, saving and building the preview.
        /// </summary>
        public const string ErrorTitleOpen = "Не удалось открыть изображение";
        public const string ErrorTitleSave = "Не удалось сохранить файл";
        public const string ErrorTitlePreview = "Не удалось построить превью";

        public const string FileNotFound = "Файл не найден.";
        public const string FileLocked = "Файл занят другой программой или недоступен для чтения.";
        public const string FileNotImage = "Файл не является изображением или его формат не поддерживается.";
        public const string ClipboardEmpty = "В буфере обмена нет изображения.";
        public const string FolderDropped = "Перетащите файл изображения, а не папку.";
        /// <summary>
        /// An info message rather than a failure: ShowLoaded reports it after SetSource, with the
        /// first file loaded.
        /// </summary>
        public const string MultipleFilesDropped = "Перетащено несколько файлов — открыт первый.";
        public const string DropUnsupported = "Сюда можно перетащить только файл изображения.";
        public const string LoadUnknownError = "Неизвестная ошибка при загрузке.";
        /// <summary>
        /// PreviewPipeline raises this name as its failure key.
        /// </summary>
        public const string PreviewRenderFailed = "Изображение не удалось обработать с этими настройками.";

        /// <summary>
        /// ImageSaver.Save returns these five names as literal strings, so a rename here needs the
        /// same change there.
        /// </summary>
        public const string SaveSuccess = "Файл сохранён.";
        public const string SaveDiskFull = "На диске недостаточно места.";
        public const string SavePathNotWritable = "Нет доступа к выбранной папке.";
        public const string SavePathInUse = "Файл занят другой программой.";
        public const string SaveUnknownError = "Неизвестная ошибка при сохранении.";

        public const string KilobytesUnit = "КБ";
        public const string MegabytesUnit = "МБ";
        /// <summary>
        /// A dash for a metric that has no value.
        /// </summary>
        public const string MetricsEmptyValue = "—";

        /// <summary>
        /// Says an unexpected error happened and the program keeps running.
        /// </summary>
        public const string UnexpectedErrorMessage = "Произошла непредвиденная ошибка. Программа продолжит работу.";

        /// <summary>
        /// Labels for the about window's version and contact entries.
        /// </summary>
        public const string AboutVersionLabel = "Версия";
        public const string AboutContactAppPage = "Страница программы";
        public const string AboutContactSite = "Сайт";
        public const string AboutContactEmail = "Почта";
        public const string AboutContactPhone = "Телефон";
        public const string AboutContactTelegramChannel = "Канал в Telegram";
        public const string AboutContactTelegramChat = "Чат в Telegram";
        public const string AboutContactTelegramPersonal = "Telegram";
        public const string AboutContactMaxChannel = "Канал в MAX";
        public const string AboutLicenseUnavailable = "Тексты лицензий недоступны.";
    }
}
