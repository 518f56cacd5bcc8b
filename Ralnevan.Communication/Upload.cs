using Ralnevan.Utils;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.ExceptionServices;
using Ralnevan.Communication.Ports;
using Ralnevan.Communication.Protocol;

namespace Ralnevan.Communication {
    /// <summary>
    /// Передача файла на RALNEVAN.
    /// </summary>
    public class Upload : ITask, IProgressInfo
    {

        /// <summary>
        /// Имя локального файла.
        /// </summary>   
        private string _localPath = null;

        /// <summary>
        /// Имя файла на RALNEVAN.
        /// </summary>
        private string _remotePath = null;

        /// <summary>
        /// Порт с подключением к RALNEVAN.
        /// </summary>
        private IPort _port = null;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="localPath">Имя локального файла.</param>
        /// <param name="remotePath">Имя файл на RALNEVAN.</param>
        /// <param name="port">Порт с подключением к RALNEVAN.</param>
        public Upload(string localPath, string remotePath, IPort port) {
            // Nothing is checked here; a bad path or null port only shows up when Start runs.
            _localPath = localPath;
            _remotePath = remotePath;
            _port = port;
        } // Upload

        /// <summary>
        /// Запуск операции передачи файла.
        /// </summary>
        public void Start() {
            UploadFile(_localPath, _remotePath, _port);
        } // Start

        /// <summary>
        /// Запуск операции передачи файла.
        /// </summary>
        /// <param name="progressCallback">Функция обратного вызова для оценки прогресса операции.</param>
        public void Start(CommManager.ProgressCallback progressCallback) {
            UploadFile(_localPath, _remotePath, _port, progressCallback, null);
        } // Start(CommManager.ProgressCallback progressCallback)

        /// <summary>
        /// Передача файла.
        /// </summary>
        /// <param name="local">Имя локального файла.</param>
        /// <param name="remote">Имя файла на RALNEVAN.</param>
        /// <param name="port">Порт.</param>
        /// <param name="progressCallback">Функция обратного вызова для оценки прогресса операции.</param>
        /// <param name="errorCallback">Функция обратного вызова,
        /// передающая информацию об ошибке в случае обрыва транзакции.</param>
        /// <returns>Скорость транзакции, КБит/с.</returns>
        private int UploadFile(string local, string remote, IPort port,
            CommManager.ProgressCallback progressCallback = null,
            CommManager.ErrorCallback errorCallback = null) {

            int speed = 0; // скорость передачи, Kb/sec
            bool breakTransaction = false;

            Stopwatch stopwatch = new Stopwatch();
            try {
                // The whole command list is built before the port is opened, so the file is read
                // fully into memory first.
                List<Transaction> transactions = new List<Transaction>();

                // Команда открытия файла.
                transactions.Add(new Transaction(Message.CommandFileOpen(remote, Message.enumFileMode.Write_FileMode)));

                // Число байт в пакете данных.
                int length = Message.DataMaxLength;
                try {
                    // Открываем файл и читаем данные блоками по length. Каждому блоку соответствует команда записи файла.
                    using (FileStream fs = File.Open(local, FileMode.Open, FileAccess.Read)) {
                        // Holds the file size in bytes until the end, where it becomes the speed.
                        speed = (int) fs.Length;
                        // A negative value tells the callback the total size before any byte is
                        // sent.
                        progressCallback?.Invoke(speed*-1, ref breakTransaction);

                        byte[] temp = new byte[length];
                        int count = 0;
                        // Reading stops on the first short read. A file whose size is an exact
                        // multiple of length gets one extra empty read, which adds no command. An
                        // empty file yields only open and close.
                        do {
                            // Заполняем временный массив.
                            count = fs.Read(temp, 0, temp.Length);
                            if (count > 0) {
                                // Если байт не пусто, то записываем в массив.
                                byte[] bytes = new byte[count];
                                Buffer.BlockCopy(temp, 0, bytes, 0, count);
                                // The handle is passed as -1; no handle from the open reply is
                                // carried over.
                                transactions.Add(new Transaction(Message.CommandFileWrite(-1, bytes)));
                            }
                        } while (count == length); // Делаем в цикле, пока не исчерпаем данные файла.
                    }
                } catch (Exception ex) {
                    Debug.WriteLine(ex.ToString());
                    // Rethrown unchanged, so the outer handler logs it again and reports it to
                    // errorCallback.
                    throw;
                }

                transactions.Add(new Transaction(Message.CommandFileClose(-1))); // Команда закрытия файла.

                // Called again with the same negative total, after the list is complete.
                progressCallback?.Invoke(speed*-1, ref breakTransaction);

                // Открываем порт на время выполнения транзакций.
                using (PortOpenHelper helper = new PortOpenHelper(port)) {
                    int sent = 0; // Число переданных байтов.

                    // Timing starts only here, so the speed covers port traffic and not file
                    // reading.
                    stopwatch.Start();
                    foreach (Transaction tr in transactions) {
                        // Выполняем транзакцию.
                        tr.Execute(port);
                        if (tr.Success) {
                            // Если успешно, то наращиваем счетчик.
                            if (tr.ReplyCmd == Message.enumCommand.cmdFileWrite) {
                                // The reply to a write is taken as the count of bytes written; a
                                // non-numeric reply throws FormatException.
                                sent += int.Parse(tr.Reply);
                            }
                        } else {
                            // При неудаче вызываем исключение.
                            throw tr.Exception;
                        }

                        // Если задано, вызываем функцию обратного вызова для оценки прогресса операции.
                        if (progressCallback != null) {
                            // The callback may set breakTransaction; it is checked right after,
                            // once per transaction.
                            progressCallback(sent, ref breakTransaction);
                        }

                        // Если поднят флаг прерывания транзакции, то тоже выходим по исключению.
                        if (breakTransaction)
                            throw new ApplicationException("User break");
                    } // foreach
                } // using - PortOpenHelper
            } catch (Exception ex) {
                Debug.WriteLine(ex.ToString());
                errorCallback?.Invoke(local, remote, ex);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            } finally {
                stopwatch.Stop();
            }
            // Bytes times 8 over milliseconds gives kbit/s: 10000 bytes in 40 ms gives 80000 / 40
            // = 2000. A transfer under 1 ms gives 0, as in Download.
            speed = stopwatch.ElapsedMilliseconds > 0 ? speed*8/(int) stopwatch.ElapsedMilliseconds : 0;
            return speed;
        } // UploadFile
    } // Upload
} // Ralnevan.Communication
