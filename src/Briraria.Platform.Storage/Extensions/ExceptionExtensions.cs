using System;
using System.Text;

namespace Briraria.Platform.Storage.Extensions;

/// <summary>
/// Расширения для <see cref="Exception"/>.
/// </summary>
public static class ExceptionExtensions
{
    /// <summary>
    /// Устанавливает код ошибки.
    /// </summary>
    /// <remarks>Используется "Code" в качестве ключа</remarks>
    /// <param name="ex">Исключение</param>
    /// <param name="code">Код ошибки</param>
    public static void SetCode(this Exception ex, string code) => ex.Data["Code"] = code;

    /// <summary>
    /// Извлекает код ошибки
    /// </summary>
    /// <param name="ex">Исключение</param>
    /// <returns>Код ошибки</returns>
    public static string? GetCode(this Exception ex)
        => ex.Data.Contains("Code")
            ? ex.Data["Code"] as string
            : null;

    /// <summary>
    /// Объединяет сообщения цепочки исключений в одну строку.
    /// </summary>
    public static string GetAllMessagesForLog(this Exception ex, string mainMessage = "")
    {
        return
            (!string.IsNullOrEmpty(mainMessage) ? mainMessage + "\r\n" : string.Empty)
            + ex.GetAllMessages(true, true);
    }

    /// <summary>
    /// Объединяет сообщения цепочки исключений в одну строку.
    /// </summary>
    public static string GetAllMessages(this Exception ex, bool includeExceptionType, bool includeStackTrace)
    {
        StringBuilder sb = new StringBuilder();
        Exception? currentException = ex;
        bool notFirstException = false;
        while (currentException is not null)
        {
            var message = currentException.Message;
            sb.AppendFormat("{3}{0}{1}{2}", message,
                includeExceptionType ? $" ({currentException.GetType()})" : string.Empty,
                includeStackTrace ? "\r\n" + currentException.StackTrace : string.Empty,
                notFirstException ? "\nInner exception: " : string.Empty);
            currentException = currentException.InnerException;
            notFirstException = true;
        }
        return sb.ToString();
    }
}
