/*
 * Implements a self-update in three stages against an HTTP endpoint, finishing with a silent MSI
 * install. The constructor makes sure update.config exists beside the executable and may take a
 * replacement base URL from it. CheckUpdate asks the server about a newer build at most once every
 * two days, DownloadUpdate saves the MSI to the temp folder and records the time, and Update runs
 * msiexec on that file and shuts the application down. Update only works after a successful
 * DownloadUpdate, since both build the same temp path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows;
using System.Configuration;
using System.Threading.Tasks;

namespace WpfWebApp
{
    /// <summary>
    /// Управляет проверкой, загрузкой и установкой обновлений для приложения.
    /// </summary>
    class UpdateManager
    {

        /// <summary>
        /// Менеджер конфигурации приложения.
        /// </summary>
        private Configuration _config;

        /// <summary>
        /// Статическая часть URL для проверки обновлений.
        /// </summary>
        private string UpdateUrlStaticPart = "https://app.example/update/webapp";

        /// <summary>
        /// Имя файла MSI-установщика обновления.
        /// </summary>
        private readonly string UpdateFilename = "update_syvaren.msi";

        /// <summary>
        /// Any failure is written to the console and swallowed, which can leave _config null; later
        /// methods then skip the throttle and the timestamp save and use the built-in URL.
        /// </summary>
        public UpdateManager()
        {
            try
            {
                // 确定配置文件路径（兼容 .NET Framework 4.6.2+）
                string exeDir = AppDomain.CurrentDomain.BaseDirectory;
                string configFileName = "update.config";
                string configFilePath = Path.Combine(exeDir, configFileName);

                // 检查并创建配置文件
                if (!File.Exists(configFilePath))
                {
                    // 创建MSI更新专用配置文件（在EXE目录）
                    File.Create(configFilePath).Close();

                    // 写入默认配置内容
                    string defaultConfigContent = @"<configuration>
          <appSettings>
                <add key=""LastUpdateCheck"" value=""2023-10-15T14:30:00"" />
          </appSettings>
        </configuration>";

                    // The new file has LastUpdateCheck but no UpdateUrl entry, so the built-in
                    // base URL stays in use until that key is added.
                    File.WriteAllText(configFilePath, defaultConfigContent);
                }

                // 打开映射配置（.NET Framework 4.6.2+ 兼容）
                var configFileMap = new ExeConfigurationFileMap
                {
                    ExeConfigFilename = configFilePath
                };

                _config = ConfigurationManager.OpenMappedExeConfiguration(
                    configFileMap,
                    ConfigurationUserLevel.None);
                UpdateUrlStaticPart = _config.AppSettings.Settings["UpdateUrl"]?.Value ?? UpdateUrlStaticPart;
            }
            catch (ConfigurationErrorsException ex)
            {
                Console.WriteLine("Ошибка при работе с конфигурацией: " + ex.Message);
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine("Ошибка доступа к файлу: " + ex.Message);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Неизвестная ошибка: " + ex.Message);
            }
        }

        /// <summary>
        /// Проверяет наличие обновлений на сервере.
        /// </summary>
        /// <returns>Текст с информацией об обновлении или пустая строка, если обновлений нет.</returns>
        public async Task<string> CheckUpdate()
        {
            try
            {
                string lastUpdateCheck = _config?.AppSettings.Settings["LastUpdateCheck"]?.Value;
                // A missing timestamp becomes DateTime.MinValue, so the first check always goes
                // ahead; an unparsable one lands in the catch and reports no update. Example: a
                // last check 1.5 days ago gives 1.5 < 2, so the server is not contacted.
                DateTime lastCheck = lastUpdateCheck == null ? DateTime.MinValue : DateTime.Parse(lastUpdateCheck);
                var daysSinceLastCheck = (DateTime.Now - lastCheck).TotalDays;
                if (daysSinceLastCheck<2)
                   return string.Empty; // Возвращаем пустую строку, если прошло менее 2 дней

                Assembly assembly = Assembly.GetExecutingAssembly();
                // The assembly GUID identifies the product in the URL; without that attribute the
                // [0] index throws, and the catch turns this into an empty result.
                var attribute = (GuidAttribute)assembly.GetCustomAttributes(
                    typeof(GuidAttribute),
                    true)[0];

                string version = assembly.GetName().Version.ToString();

                string updateUrl = $"{UpdateUrlStaticPart}/{attribute.Value}/{version}/check/";

                using (HttpClient httpClient = new HttpClient())
                {
                    HttpResponseMessage response = await httpClient.GetAsync(updateUrl);

                    if (response.IsSuccessStatusCode)
                    {
                        string responseContent = await response.Content.ReadAsStringAsync();
                        // Only a body starting with "update" counts as an offer; the text after
                        // its last underscore is returned, so "update_2.0.1" yields "2.0.1", while
                        // a body with no underscore means no update.
                        if (responseContent.StartsWith("update"))
                        {
                            int lastIndexOfUnderscore = responseContent.LastIndexOf('_');
                            if (lastIndexOfUnderscore != -1)
                            {
                                return responseContent.Substring(lastIndexOfUnderscore + 1); // Возвращаем версию обновления
                            }
                        }
                        return string.Empty;
                    }
                    else
                    {
                        return string.Empty;
                    }
                }
            }
            catch (Exception)
            {
                // Network, parsing and attribute errors all give the same empty string as "no
                // update", so callers cannot tell them apart.
                return string.Empty;
            }
        }

        /// <summary>
        /// Загружает файл обновления с сервера.
        /// </summary>
        /// <returns>True, если загрузка прошла успешно; иначе false.</returns>
        public async Task<bool> DownloadUpdate()
        {
            try
            {
                Assembly assembly = Assembly.GetExecutingAssembly();
                var attribute = (GuidAttribute)assembly.GetCustomAttributes(
                    typeof(GuidAttribute),
                    true)[0];

                string version = assembly.GetName().Version.ToString();

                string downloadUrl = $"{UpdateUrlStaticPart}/{attribute.Value}/{version}/download/";

                using (HttpClient httpClient = new HttpClient())
                {
                    // The fixed name in the temp folder is what Update recomputes later;
                    // FileMode.Create overwrites any earlier download.
                    string updatefilePath = Path.Combine(Path.GetTempPath(), UpdateFilename);

                    HttpResponseMessage response = await httpClient.GetAsync(downloadUrl);

                    if (!response.IsSuccessStatusCode)
                        return false;

                    using (var fs = new FileStream(updatefilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                    {
                        await response.Content.CopyToAsync(fs);

                        DateTime currentTime = DateTime.Now;
                        // Save errors are ignored, so a fully written file still counts as
                        // success.
                        try
                        {
                            if (_config != null)
                            {
                                // The round-trip "o" format is read back by DateTime.Parse in
                                // CheckUpdate; since the time is stored only here, only a
                                // completed download starts the two-day wait.
                                _config.AppSettings.Settings["LastUpdateCheck"].Value = currentTime.ToString("o");
                                _config.Save(ConfigurationSaveMode.Modified);
                            }
                        }
                        catch
                        {
                        }

                        return true;
                    }
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Устанавливает загруженное обновление и перезапускает приложение.
        /// </summary>
        /// <returns>True, если установка прошла успешно; иначе false.</returns>
        public bool Update()
        {
            try
            {
                string updatefilePath = Path.Combine(Path.GetTempPath(), UpdateFilename);

                if (!File.Exists(updatefilePath))
                {
                    return false;
                }

                // Process.Start returns once msiexec is launched without waiting for it; the
                // application then shuts down while the installer keeps running on its own.
                InstallMsi(updatefilePath);

                System.Windows.Application.Current.Shutdown();

                return true;
            }
            catch (Exception)
            {
            }
            return false;
        }

        /// <summary>
        /// Запускает установку MSI-пакета.
        /// </summary>
        /// <param name="msiPath">Путь к MSI-файлу.</param>
        private void InstallMsi(string msiPath)
        {
            // The path is quoted so spaces in the temp folder do not split the argument.
            ProcessStartInfo psi = new ProcessStartInfo("msiexec.exe")
            {
                Arguments = $"/i \"{msiPath}\" /quiet /norestart",
                UseShellExecute = false,
                CreateNoWindow = true
            };

            try
            {
                Process.Start(psi);
            }
            catch (Exception ex)
            {
                // After the user sees the error it is rethrown, so Update's catch returns false
                // and Shutdown is never reached.
                MessageBox.Show($"Ошибка: {ex.Message}");
                throw;
            }
        }
    }
}
