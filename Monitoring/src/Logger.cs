using System;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;

using log4net;
using log4net.Config;

namespace Monitoring
{
    /// <summary>
    /// Класс, представляющий собой обертку для библиотеки логирования log4net
    /// </summary>
    public static class Logger
    {
        private static ILog log;

        /// <summary>
        /// Объект log4net.ILog
        /// </summary>
        public static ILog Log
        {
            get { return Logger.log; }
        }

        /// <summary>
        /// Статический конструктор
        /// </summary>
        static Logger()
        {
            // The logger is fetched before configuration, so it exists even if InitLogger fails;
            // log4net applies the configuration to it afterwards.
            log = LogManager.GetLogger("LOGGER");
            Logger.InitLogger();
        }

        /// <summary>
        /// Инициализация библиотеки логирования log4net
        /// </summary>
        public static void InitLogger()
        {
            try
            {
                // Reads the config file named after the entry executable plus ".Config" and
                // reloads it when the file changes. GetEntryAssembly can be null when hosted by
                // unmanaged code, and that failure only reaches the console.
                XmlConfigurator.ConfigureAndWatch(new FileInfo(Assembly.GetEntryAssembly().Location + ".Config"));
            }
            catch (Exception x)
            { Console.WriteLine(x.StackTrace); }
        }

        /// <summary>
        /// Добавить обычный текстовый журнал
        /// </summary>
        /// <param name="msg">Текст журнала</param>
        public static async void Message(string msg)
        {
            Task.Run(() =>
            {
                Log.Info(msg);
            });
        }

        public static async void Warning(string message)
        {
            Task.Run(() =>
            {
                Log.Warn(message);
            });
        }

        /// <summary>
        /// Добавить текст ошибки в журнал
        /// </summary>
        /// <param name="errorMessage">Текст ошибки</param>
        public static async void Error(string errorMessage)
        {
            try
            {
                // The write runs on a pool thread and is not awaited, so this catch only sees
                // failures to start the task, not errors raised while logging.
                Task.Run(() =>
                {
                    Log.Error(errorMessage);
                });
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Добавить исключение в журнал
        /// </summary>
        /// <param name="x">Исключение</param>
        public static async void Error(Exception x)
        {
            // The exception is captured by the lambda; a null argument fails inside the task,
            // where nobody observes it.
            Task.Run(() =>
            {
                Log.Error(x.Message + ":\r\n" + x.StackTrace);
            });
        }

        /// <summary>
        /// Добавить исключение в журнал с категорией Fatal
        /// </summary>
        /// <param name="x">Исключение</param>
        public static async void Fatal(Exception x)
        {
            // Unlike Error, the write is waited for, since a fatal entry often comes just before
            // the process exits.
            Task.Run(() =>
            {
                Log.Fatal(x.Message + "\r\n" + x.StackTrace);
            }).Wait();
        }

        /// <summary>
        /// Переход на метод Message
        /// </summary>
        /// <param name="message">Текст журнала</param>
        public static void DebugOut(string message)
        {
            Logger.Message(message);
        }
    }
}
