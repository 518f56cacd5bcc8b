using System;

namespace Ralnevan.Communication {
    /// <summary>
    /// Общее исключение для коммуникационной библиотеки.
    /// </summary>
    public class CommunicationException : Exception { 
        /// <summary>
        /// Конструктор.
        /// </summary>
        public CommunicationException()
        {
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public CommunicationException(string message) : base(message)
        {
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        public CommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    } // class CommunicationException

    /// <summary>
    /// Исключение для коммуникационной библиотеки, порождаемое ошибками в портах.
    /// </summary>
    public class PortCommunicationException : Exception
    {
        /// <summary>
        /// This type derives from Exception directly, not from CommunicationException, so a catch
        /// for CommunicationException will not take it.
        /// </summary>
        public PortCommunicationException()
        {
        }

        public PortCommunicationException(string message) : base(message)
        {
        }

        public PortCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    } // class PortCommunicationException

    /// <summary>
    /// Исключение для коммуникационной библиотеки, порождаемое ошибками обработки работы со скриптами.
    /// </summary>
    public class LuaCommunicationException : Exception
    {
        /// <summary>
        /// This type also derives from Exception directly and sits outside the
        /// CommunicationException hierarchy.
        /// </summary>
        public LuaCommunicationException()
        {
        }

        public LuaCommunicationException(string message) : base(message)
        {
        }

        public LuaCommunicationException(string message, Exception innerException) : base(message, innerException)
        {
        }
    } // class LuaCommunicationException

} // namespace Ralnevan.Communication 
