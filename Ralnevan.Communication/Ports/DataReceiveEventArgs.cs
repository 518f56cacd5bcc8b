using System;

namespace Ralnevan.Communication.Ports
{

    /// <summary>
    /// Данные, полученные из порта.
    /// </summary>
    public class DataReceiveEventArgs : EventArgs
    {

        /// <summary>
        /// Массив данных.
        /// </summary>
        public byte[] Data = null;

        /// <summary>
        /// Создает экземпляр с прилагаемыми данными массива байт.
        /// </summary>
        /// <param name="data">Массив байт.</param>
        public DataReceiveEventArgs(byte[] data) { Data = data; }

    } // DataReceiveEventArgs

} // namespace Ralnevan.Communication.Ports
