using System;

namespace Culvert.Acad.Services {
    /// <summary>
    /// Ошибка ввода, показываемая пользователю как есть.
    /// </summary>
    public sealed class UserException : Exception {
        /// <summary>
        /// Calculate converts an ArgumentException from the calculation into this type.
        /// </summary>
        public UserException(string message) : base(message) {
        }
    }
}
