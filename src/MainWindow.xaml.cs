using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Xml;
using System.Text;
using System.Windows.Forms;
using System.ComponentModel;
using System.Security.Cryptography;

namespace L2.launcher
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The path is relative to the working directory, not the executable's folder.
        /// </summary>
        private static string config_dat = "./config.dat"; /* имя файла с конфигурационными параметрами */
        private CancellationTokenSource cts;
        /// <summary>
        /// True while a download or check is in progress. The update button uses it to choose
        /// between start and cancel.
        /// </summary>
        private bool is_update;

        /// <summary>
        /// Конструктор класса
        /// </summary>
        public MainWindow()
        {
            /* Чтение и сохранение конфигурационных параметров */
            void SetSettings(string hash)
            {
                try
                {
                    ReadConfig_dat(new XmlDocument());
                    // The hash is stored only after a successful parse, so a corrupted file is
                    // parsed again on the next start.
                    Properties.Settings.Default.config_hash = hash;
                    Properties.Settings.Default.Save();
                    Console.WriteLine("[INFO] Файл конфигурации загружен!");
                }
                catch
                {
                    System.Windows.Forms.MessageBox.Show(GetString("ERR_file_corrupted"), GetString("ERR_error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    // A bad file is fatal only when no earlier configuration was ever accepted.
                    // Otherwise the previously saved settings stay in use.
                    if (Properties.Settings.Default.config_hash.Equals(string.Empty))
                        Environment.Exit(0);
                }
            }

            /* Инициализация дочерних элементов */
            this.InitializeComponent();
            
            /* Устанавливаем ComboBox в соответсвии с текущем языком */
            CB_language.SelectedIndex = !Properties.Settings.Default.language.Equals("ru") ? 1 : 0;

            /* Проверяем наличие файла конфигурации */
            if (File.Exists(config_dat))
            {
                string hash = CheckSum(config_dat);
                // An empty stored hash means first run. Any change in the file's MD5 forces a
                // reload.
                if (Properties.Settings.Default.config_hash.Equals(string.Empty))
                    SetSettings(hash);
                else if (Properties.Settings.Default.config_hash != hash)
                    SetSettings(hash);
                else
                    Console.WriteLine("Hash совпадает");
            }
            else
            {
                /* Нужно проверить есть ли данные о предыдущей конфигурации */
                if (Properties.Settings.Default.config_hash.Equals(string.Empty))
                {
                    // With neither the file nor a previously accepted configuration there is
                    // nothing to show, so the launcher exits.
                    System.Windows.Forms.MessageBox.Show(GetString("ERR_config_not_found"), GetString("ERR_error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    Environment.Exit(0);
                }
            }

            // server_name is read from the configuration. With a fresh file, ReadConfig_dat has
            // just set it.
            Title = Properties.Settings.Default.server_name;
            Server_Name.Text = Title;

            /* Иниализация кнопок ссылок соц. сетей */
            SetLinks(vk_btn, Properties.Settings.Default.vk);
            SetLinks(telegram_btn, Properties.Settings.Default.telegram);
            SetLinks(discord_btn, Properties.Settings.Default.discord);
            SetLinks(youtube_btn, Properties.Settings.Default.youtube);
            SetLinks(wiki_btn, Properties.Settings.Default.wiki);
            SetLinks(server_logo, Properties.Settings.Default.www);
        }

        /// <summary>
        /// Инициализация кнопок ссылки соц. сетей
        /// </summary>
        /// <param name="img">элемент Image</param>
        /// <param name="url">url адрес</param>
        private void SetLinks(Image img, string url)
        {
            // An empty value hides the button instead of attaching a handler.
            if (!url.Equals(string.Empty))
                img.MouseLeftButtonDown += (s, e) => Process.Start(url);
            else
                img.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Чтение файла содержащего конфигурационные параметры
        /// </summary>
        /// <param name="doc">XmlDocument</param>
        private void ReadConfig_dat(XmlDocument doc)
        {
            /* Расшифровка файла с конфигурационными параметрами */
            byte[] Crypt(byte[] bytes)
            {
                // A single-byte XOR applied in place. Applying it twice restores the input, so the
                // same routine encodes and decodes.
                for (var i = 0; i < bytes.Length; i++)
                    bytes[i] ^= 115;
                return bytes;
            }

            /* Помещаем содержимое файла в XmlDocument */
            doc.LoadXml(Encoding.Default.GetString(Crypt(File.ReadAllBytes(config_dat))));

            /* Получаем данные */
            foreach (XmlNode entries in doc.SelectNodes("/social_media/link"))
            {
                string url = entries.Attributes[1].Value;
                string url_fixed = string.Empty;

                if (!url.Equals(string.Empty))
                    url_fixed = url.StartsWith("http") ? url : "http://" + url;

                // Unknown keys are ignored. server_name is stored exactly as written.
                switch (entries.Attributes[0].Value) {
                    case "server_name": Properties.Settings.Default.server_name = url; break;
                    case "www": Properties.Settings.Default.www = url_fixed; break;
                    case "vk": Properties.Settings.Default.vk = url_fixed; break;
                    case "telegram": Properties.Settings.Default.telegram = url_fixed; break;
                    case "discord": Properties.Settings.Default.discord = url_fixed; break;
                    case "youtube": Properties.Settings.Default.youtube = url_fixed; break;
                    case "wiki": Properties.Settings.Default.wiki = url_fixed; break;
                }
            }
        }

        /// <summary>
        /// Асинхронная загрузка данных
        /// </summary>
        /// <param name="doc">XmlDocument</param>
        /// <param name="host">имя сервера</param>
        /// <param name="option">какую операцию нужно создать</param>
        /// <param name="tkn">токен отмены асинхронной операции</param>
        /// <returns></returns>
        private async Task LoadXml(XmlDocument doc, string host, int option, CancellationToken tkn)
        {
            /* Загрузка файла с отображением прогресса */
            async Task Download(string url, string to, CancellationToken token)
            {
                // The download runs inside the dispatcher so the WebClient's progress and
                // completion handlers can set UI elements directly. Invoke hands back the lambda's
                // Task, which is awaited here.
                await Dispatcher.Invoke(async () =>
                {
                    using (var client = new WebClient())
                    {
                        client.DownloadProgressChanged += (s, e) => Total_progress.Value = e.ProgressPercentage;
                        client.DownloadFileCompleted += (s, e) =>
                        {
                            if (e.Error != null)
                            {
                                // A failed file cancels the whole operation through the shared cts
                                // and deletes the partial file. The caller then sees an
                                // OperationCanceledException, not the original error.
                                cts?.Cancel();
                                if (File.Exists(to))
                                    File.Delete(to);
                            }
                            else if (option.Equals(1))
                                Process.Start("explorer", "/select, \"" + to + "\"");
                        };

                        // While this registration is alive, cancelling the token aborts the
                        // transfer in progress.
                        using (token.Register(client.CancelAsync))
                        {
                            await client.WaitForLoadingComplete(new Uri(url), to);
                            // WaitForLoadingComplete completes normally even when the download was
                            // cancelled or failed, so this check is the only thing that turns
                            // either case into an exception.
                            token.ThrowIfCancellationRequested();
                        }
                    }
                });
            }

            /* Сверка хэшкода загруженного файла со списком, при несовпадении файл удаляется */
            void CheckDownloaded(string path, string hashcode)
            {
                // Case-sensitive comparison with CheckSum's output, so list hashes must be 32
                // uppercase hex digits with no dashes.
                if (hashcode.Equals(CheckSum(path)))
                    return;
                File.Delete(path);
                // The bad file is already deleted. Update_btn reports this through its generic
                // error handler.
                throw new InvalidDataException(path);
            }

            /* Создаем Xml документ в котором содержится имя и хэш файла для проверки */
            using (var webClient = new WebClient())
            {
                /* Отмена загрузки по токену */
                using (tkn.Register(webClient.CancelAsync))
                    doc.LoadXml(webClient.DownloadString(host + "/updates/check_list.xml"));

                /* Проверка CancellationToken до начала асинхронной загрузки */
                tkn.ThrowIfCancellationRequested();
            }

            /* Полный путь до папки с игрой */
            string game_folder = Properties.Settings.Default.game_folder;

            /* Ссылка на загрузку клиента */
            string client = doc.SelectSingleNode("/check_list/client").Attributes[0].Value;

            /* Загрузка файлов */
            if (option.Equals((int)CHECK_OPTIONS.UPDATE))
            {
                foreach (XmlNode entries in doc.SelectNodes("/check_list/file"))
                {
                    /* Проверка CancellationToken */
                    tkn.ThrowIfCancellationRequested();

                    /* Имя файла и хэшкод */
                    string _hashcode = entries.Attributes[0].Value;
                    // In check_list, attribute 0 is the hash and attribute 1 is the relative path.
                    string _file = entries.Attributes[1].Value;

                    /* Пути */
                    string _path = game_folder + _file;
                    // Entries start with a backslash, e.g. "\system\a.dat". The path becomes
                    // game_folder + "\system\a.dat" and the URL becomes host +
                    // "/updates/system/a.dat".
                    string _url = host + "/updates/" + _file.Replace("\\", "/").Substring(1);

                    /* Файл должен находиться внутри папки с игрой */
                    if (!IsInsideFolder(game_folder, _path))
                    {
                        Console.WriteLine($"Пропуск: {_file} - вне папки с игрой");
                        continue;
                    }

                    /* Выводим в интерфейс текущий файл */
                    Dispatcher.Invoke(() => Check_files.Content = _file);

                    // Existing files are downloaded again only when their hash differs from the
                    // list.
                    if (File.Exists(_path))
                    {
                        if (!_hashcode.Equals(CheckSum(_path)))
                        {
                            Console.WriteLine($"Проверка: {_path} - Bad!\nКачаем: {_url}");
                            await Download(_url, _path, tkn);
                            CheckDownloaded(_path, _hashcode);
                        }
                        else
                            Console.WriteLine($"Проверка: {_path} - Ok!");
                    }
                    else
                    {
                        Console.WriteLine($"Качаем! -> {_url}");
                        // Creates the parent folder from the part before the last backslash. An
                        // entry with no backslash makes Substring throw
                        // ArgumentOutOfRangeException, which Update_btn shows as a URL error.
                        Directory.CreateDirectory(game_folder + _file.Substring(0, _file.LastIndexOf('\\')));
                        await Download(_url, _path, tkn);
                        CheckDownloaded(_path, _hashcode);
                    }
                }
            }
            else
            {
                /* Загрузка клиента */
                string client_file = client.Substring(client.LastIndexOf('/')).Replace("/", "\\");
                // client_file is the tail from the last '/', e.g. "host/files/c.zip" gives
                // "\c.zip". A link with no '/' makes that Substring throw
                // ArgumentOutOfRangeException.
                string url = client.StartsWith("http") ? client : "http://" + client;

                Console.WriteLine(client_file);

                /* Файл клиента должен находиться внутри папки с игрой */
                if (!IsInsideFolder(game_folder, game_folder + client_file))
                    throw new InvalidDataException(client_file);

                Dispatcher.Invoke(() => Check_files.Content = client_file);
                await Download(url, game_folder + client_file, tkn);
            }
        }

        /// <summary>
        /// Проверяет, что путь находится внутри указанной папки
        /// </summary>
        /// <param name="folder">базовая папка</param>
        /// <param name="path">проверяемый путь</param>
        /// <returns></returns>
        private static bool IsInsideFolder(string folder, string path)
        {
            // The trailing separator keeps "C:\Game2\x" from matching the root "C:\Game".
            // GetFullPath resolves "..", so an entry like "\..\x" fails the check.
            string root = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Устанавливаем текущий язык
        /// </summary>
        /// <param name="lang">локализация 'en' или 'ru'</param>
        private void SetLanguage(string lang)
        {
            // The language dictionary is expected at index 0 of the merged dictionaries and is
            // replaced in place.
            System.Windows.Application.Current.Resources.MergedDictionaries.RemoveAt(0);
            System.Windows.Application.Current.Resources.MergedDictionaries.Insert(0, new ResourceDictionary { Source = new Uri("/lang/" + lang + ".xaml", UriKind.Relative) });
            Properties.Settings.Default.language = lang;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Закрытие главного окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Close(object sender, RoutedEventArgs e) => base.Close();

        /// <summary>
        /// Перетаскивание окна
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e) => DragMove();

        /// <summary>
        /// Свернуть окно
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Minimized(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

        /// <summary>
        /// Обновление клиента или проверка файлов
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void Update_btn(object sender, RoutedEventArgs e)
        {
            /* Выбранная операция */
            int option = Check_options.SelectedIndex;

            /* Настройка интерфейса пи загрузки данных */
            Action<bool> SetInterface = (state) => {
                // When state is true, the label follows the selected option. When false, it shows
                // the cancel label. is_update always holds the opposite of state.
                Upd_btn.SetResourceReference(ContentControl.ContentProperty, state ? option == (int)CHECK_OPTIONS.UPDATE ? "BTN_check_files" : "BTN_download" : "BTN_cancel");
                is_update = !state;
                Game_folder_btn.IsEnabled = state;
                Play_btn.IsEnabled = state;
                if (state)
                    Check_files.Content = "\\";
                Total_progress.Value = 0;
            };

            /* Проверка папки с игрой */
            if (!Properties.Settings.Default.game_folder.Equals(string.Empty))
            {
                /* Старт загрузки / отмены */
                if (!is_update)
                {
                    /* Настраиваем интерфейс */
                    SetInterface(false);

                    /* Создаем токен отмены */
                    cts = new CancellationTokenSource();

                    /* Асинхронная операция */
                    try
                    {
                        /* Инициируем загрузку в фоновом потоке */
                        await Task.Run(async () =>
                        {
                            await LoadXml(new XmlDocument(), Properties.Settings.Default.www.EndsWith("/") ? Properties.Settings.Default.www.Remove(Properties.Settings.Default.www.Length - 1) : Properties.Settings.Default.www, option, cts.Token);
                        }, cts.Token);

                        /* Обработка завершения загрузки */
                        SetInterface(true);
                    }
                    catch (OperationCanceledException ex)
                    {
                        // Both a user cancel and a failed file download end up here. The finally
                        // block restores the interface.
                        Console.WriteLine("[INFO] " + ex.Message);
                        System.Windows.Forms.MessageBox.Show(GetString("INF_operation_canceled"));
                    }
                    catch (ArgumentOutOfRangeException)
                    {
                        // Raised by Substring when a file entry or client link has no separator.
                        System.Windows.Forms.MessageBox.Show(GetString("ERR_url_not_found"));
                        SetInterface(true);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("[ERROR] " + ex.Message);
                        System.Windows.Forms.MessageBox.Show(GetString("ERR_error_receiving_data"), GetString("ERR_error"), MessageBoxButtons.OK, MessageBoxIcon.Hand);
                    }
                    finally
                    {
                        // Runs on every outcome. It re-enables the button that the cancel branch
                        // disabled.
                        SetInterface(true);
                        Upd_btn.IsEnabled = true;
                    }
                }
                else
                {
                    // Only signals cancellation. The button stays disabled until the awaited task
                    // above reaches its finally block.
                    cts?.Cancel();
                    SetInterface(true);
                    /* Новая операция - только после завершения отменённой */
                    Upd_btn.IsEnabled = false;
                }
            }
            else
            {
                /* Если папка с игрой не выбрана, то устанавливаем ее */
                GameFolderBtn_Click(null, null);
            }
        }

        /// <summary>
        /// Старт игры
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlayBtn_Click(object sender, RoutedEventArgs e)
        {
            /* Путь до папки игры */
            string path = Properties.Settings.Default.game_folder;

            /* Если папка не выбрана, то запрашиваем путь */
            if (path.Equals(string.Empty))
            {
                GameFolderBtn_Click(null, null);
                return;
            }

            /* Запускаем процесс */
            Process.Start(path + @"\system\l2.exe");
        }

        /// <summary>
        /// Установка папки с игрой
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void GameFolderBtn_Click(object sender, RoutedEventArgs e)
        {
            /* Текущий путь с игрой */
            string path = Properties.Settings.Default.game_folder;

            /* Фоормируем поля окна выбора папки */
            var folderBrowser = new FolderBrowserDialog
            {
                RootFolder = Environment.SpecialFolder.MyComputer,
                ShowNewFolderButton = false,
                Description = GetString("WND_set_folder_game")
            };

            /* Если путь до папки есть, то устанавливаем его по умолчанию */
            if (!path.Equals(string.Empty)) folderBrowser.SelectedPath = path;

            /* Запрашиваем путь сохраняем и в случае изменения сохраняем в Settings */
            if (folderBrowser.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                Properties.Settings.Default.game_folder = folderBrowser.SelectedPath;
                Properties.Settings.Default.Save();
            }
        }

        /// <summary>
        /// Изменяем язык
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Language_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Console.WriteLine("[INFO] Применяются параметры локализации.");
            // Any index other than RUSSIAN selects "en". The constructor maps the saved language
            // back the same way.
            SetLanguage((sender as System.Windows.Controls.ComboBox).SelectedIndex.Equals((int)LANGUAGE.RUSSIAN) ? "ru" : "en");
        }

        /// <summary>
        /// Проверка хэшкода
        /// </summary>
        /// <param name="filename">полный путь до файла</param>
        /// <returns></returns>
        private string CheckSum(string filename)
        {
            using (FileStream fs = File.OpenRead(filename))
            {
                // BitConverter gives "0A-1B-...". Removing the dashes leaves 32 uppercase hex
                // characters.
                return BitConverter.ToString(MD5.Create().ComputeHash(fs)).Replace("-", "");
            }
        }

        /// <summary>
        /// Возвращает строку из ресурсов
        /// </summary>
        /// <param name="key">ключ</param>
        /// <returns></returns>
        private string GetString(string key)
        {
            // FindResource throws if the key is missing from the active language dictionary.
            return (string)System.Windows.Application.Current.FindResource(key);
        }

        /// <summary>
        /// Изменение текста кнопки при выборе операции
        /// </summary>
        /// <param name="s"></param>
        /// <param name="e"></param>
        private void Check_options_SelectionChanged(object s, SelectionChangedEventArgs e)
        {
            // Upd_btn can still be null when this fires during component initialization.
            Upd_btn?.SetResourceReference(ContentControl.ContentProperty, (s as System.Windows.Controls.ComboBox).SelectedIndex == (int)CHECK_OPTIONS.UPDATE ? "BTN_check_files" : "BTN_download");
        }
    }

    /// <summary>
    /// Callback WaitForLoadingComplete
    /// </summary>
    static class WebClientExtensions
    {
        /// <summary>
        /// Wraps DownloadFileAsync in a Task. The Task completes with true whether the download
        /// succeeded, failed or was cancelled, so callers must check the outcome themselves.
        /// </summary>
        public static Task WaitForLoadingComplete(this WebClient client, Uri Uri, string filename)
        {
            var tcs = new TaskCompletionSource<bool>();

            AsyncCompletedEventHandler handler = (sender, e) => tcs.TrySetResult(true);

            client.DownloadFileCompleted += handler;
            client.DownloadFileAsync(Uri, filename);

            // Detaches the handler once the task completes, so a reused client does not fire it
            // for later downloads.
            tcs.Task.ContinueWith(_ => client.DownloadFileCompleted -= handler, TaskContinuationOptions.ExecuteSynchronously);

            return tcs.Task;
        }
    }
}
