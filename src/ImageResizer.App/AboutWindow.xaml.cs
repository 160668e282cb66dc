/*
 * Fills an about dialog when it is built: a version line from the assembly version, a stack of
 * contact rows, and the text of bundled font licenses. Each contact row is a TextBlock from
 * CreateRow with a hint-coloured label, to which either a plain value run or a hyperlink is
 * appended. All hyperlinks share one RequestNavigate handler that opens them through the shell.
 * Licenses are read from the assembly's compiled resources and joined, with a localized fallback
 * when none can be read.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Resources;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Navigation;

namespace ImageResizer.App
{
    public partial class AboutWindow : Window
    {
        private const string AppPageUrl = "https://developer.example/portfolio/pixituck";
        private const string SiteUrl = "https://developer.example";
        private const string ContactEmail = "contact@developer.example";
        private const string ContactPhone = "+7 (000) 000-00-00";
        private const string TelegramChannelUrl = "https://t.me/example_channel";
        private const string TelegramChatUrl = "https://t.me/example_channel_chat";
        private const string TelegramPersonalUrl = "https://t.me/example_user";
        private const string MaxChannelUrl = "https://max.ru/example_channel";
        private const string VkUrl = "https://vk.com/example_page";
        private const string YouTubeUrl = "https://www.youtube.com/@examplechannel";
        private const string GitHubUrl = "https://github.com/example-developer";
        private const string InstagramUrl = "https://www.instagram.com/example_profile";

        private static readonly string[] LicenseResourcePaths =
        {
            "Licenses/OFL-InterTight.txt",
            "Licenses/OFL-JetBrainsMono.txt",
        };

        public AboutWindow()
        {
            // Must run first: VersionText, ContactsPanel and LicenseText are created here and used
            // on the next lines.
            InitializeComponent();

            VersionText.Text = $"{Strings.AboutVersionLabel} {ReadVersion()}";
            BuildContacts();
            LicenseText.Text = ReadLicenses();
        }

        private static string ReadVersion()
        {
            var version = typeof(AboutWindow).Assembly.GetName().Version;
            return version == null
                ? "1.0.0"
                : $"{version.Major}.{version.Minor}.{version.Build}";
        }

        /// <summary>
        /// Rows appear in call order because each helper appends to ContactsPanel. The email link
        /// gets a mailto: target while its caption shows the bare address. The phone is plain text
        /// with no link.
        /// </summary>
        private void BuildContacts()
        {
            AddLink(Strings.AboutContactAppPage, AppPageUrl, AppPageUrl);
            AddLink(Strings.AboutContactSite, SiteUrl, SiteUrl);

            AddLink(Strings.AboutContactEmail, "mailto:" + ContactEmail, ContactEmail);
            AddPlainText(Strings.AboutContactPhone, ContactPhone);

            AddLink(Strings.AboutContactTelegramChannel, TelegramChannelUrl, TelegramChannelUrl);
            AddLink(Strings.AboutContactTelegramChat, TelegramChatUrl, TelegramChatUrl);
            AddLink(Strings.AboutContactTelegramPersonal, TelegramPersonalUrl, TelegramPersonalUrl);
            AddLink(Strings.AboutContactMaxChannel, MaxChannelUrl, MaxChannelUrl);
            AddLink("VK", VkUrl, VkUrl);
            AddLink("YouTube", YouTubeUrl, YouTubeUrl);
            AddLink("GitHub", GitHubUrl, GitHubUrl);
            AddLink("Instagram", InstagramUrl, InstagramUrl);
        }

        /// <summary>
        /// Строка контакта без ссылки: подпись и значение простым текстом.
        /// </summary>
        private void AddPlainText(string label, string value)
        {
            var paragraph = CreateRow(label);
            paragraph.Inlines.Add(new Run(value)
            {
                Foreground = (System.Windows.Media.Brush)FindResource("Text.EmptySubtitle"),
            });
            ContactsPanel.Children.Add(paragraph);
        }

        private void AddLink(string label, string url, string caption)
        {
            // new Uri throws on a malformed or relative string, and FindResource throws on a
            // missing key, so every URL constant must be absolute and the brush key must exist.
            var hyperlink = new Hyperlink(new Run(caption))
            {
                NavigateUri = new Uri(url),
                Foreground = (System.Windows.Media.Brush)FindResource("Icon.EmptyDash"),
            };
            // A Hyperlink outside a navigation host does not open anything by itself; this handler
            // does the opening.
            hyperlink.RequestNavigate += Link_RequestNavigate;

            var paragraph = CreateRow(label);
            paragraph.Inlines.Add(hyperlink);
            ContactsPanel.Children.Add(paragraph);
        }

        /// <summary>
        /// Returns a row that already holds the "label: " run; the caller appends the value and
        /// adds the row to the panel.
        /// </summary>
        private TextBlock CreateRow(string label)
        {
            return new TextBlock
            {
                FontFamily = (System.Windows.Media.FontFamily)FindResource("FontFamily.InterTight"),
                FontSize = 13,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 5),
                Inlines =
                {
                    new Run(label + ": ")
                    {
                        Foreground = (System.Windows.Media.Brush)FindResource("Text.Hint"),
                    },
                },
            };
        }

        private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system choose the default handler for http or mailto
                // instead of treating the URI as an executable.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            }
            catch (Exception)
            {
                // Нет рабочей ассоциации протокола (mailto/браузера по умолчанию) —
                // молча пропускаем, окно не должно рушиться из-за отсутствия сторонней программы.
            }

            // Set even when launching failed, so the request does not route any further.
            e.Handled = true;
        }

        /// <summary>
        /// Example: if both resources are found, the result is the first trimmed text, a blank
        /// line, then the second trimmed text. If only the second is found, no separator is added
        /// because the builder is still empty. If neither is found, the localized "unavailable"
        /// string is returned.
        /// </summary>
        internal static string ReadLicenses()
        {
            var sb = new StringBuilder();
            foreach (var path in LicenseResourcePaths)
            {
                string text = ReadResourceText(path);
                if (text == null)
                {
                    continue;
                }

                if (sb.Length > 0)
                {
                    sb.AppendLine().AppendLine();
                }

                sb.Append(text.Trim());
            }

            return sb.Length > 0 ? sb.ToString() : Strings.AboutLicenseUnavailable;
        }

        /// <summary>
        /// WPF packs Resource items into "&lt;AssemblyName&gt;.g.resources", keyed by relative
        /// path. Returns null when that stream is absent, no key matches, the value is not a
        /// stream, or reading throws.
        /// </summary>
        private static string ReadResourceText(string relativePath)
        {
            var assembly = typeof(AboutWindow).Assembly;
            try
            {
                using (Stream stream = assembly.GetManifestResourceStream(assembly.GetName().Name + ".g.resources"))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (var resources = new ResourceReader(stream))
                    {
                        foreach (DictionaryEntry entry in resources)
                        {
                            // WPF stores these keys in lower case, so the match ignores case.
                            if (!string.Equals(entry.Key as string, relativePath, StringComparison.OrdinalIgnoreCase))
                            {
                                continue;
                            }

                            var valueStream = entry.Value as Stream;
                            if (valueStream is null) return null;

                            using (var reader = new StreamReader(valueStream))
                            {
                                return reader.ReadToEnd();
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Отсутствующий/повреждённый запакованный ресурс не должен уронить окно
                // «О программе» — вместо лицензий будет показано сообщение-заглушка.
            }

            // Reached when no entry matched or an exception was swallowed above.
            return null;
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, hence the check.
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                DragMove();
            }
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
