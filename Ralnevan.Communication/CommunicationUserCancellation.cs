namespace Ralnevan.Communication
{
    /// <summary>
    /// Исключение для досрочного завершения транзакции по инициативе пользователя.
    /// </summary>
    public class CommunicationUserCancellation : CommunicationException {
        /// <summary>
        /// Конструктор.
        /// </summary>
        public CommunicationUserCancellation() {
        }
        /// <summary>
        /// Конструктор.
        /// </summary>
        public CommunicationUserCancellation(string message) : base(message) {
        }
    } // CommunicationUserCancellation
} // namespace Ralnevan.Communication
