using System;

namespace UtilsLib
{
    /// <summary>
    /// Интерфейс сообщений лога
    /// </summary>
    public interface LogInterface
    {
        /// <summary>
        /// type is a single LogType category; the Level_ members are masks for filtering rather
        /// than values to write.
        /// </summary>
        void Write(LogType type, string text);
        void Flush();
        void Close();
    }

    /// <summary>
    /// Типы (категории) сообщения в логе
    /// </summary>
    public enum LogType
    {
        /// <summary>
        /// Необрабатываемые исключительные ситуации. Последующее выполнение невозможно.
        /// </summary>
        Fatal = 0x0001,
        /// <summary>
        /// Ассерт. Последующее выполнение возможно, но дальнейшая работа подразумевает активные действия пользователя.
        /// </summary>
        Assert = 0x0002,
        /// <summary>
        /// Необработанные исключения. Запись в лог не обязательна, но возможно.
        /// </summary>
        Exception = 0x0004,
        /// <summary>
        /// Обычные сообщения
        /// </summary>
        Normal = 0x0008,
        /// <summary>
        /// Сообщения об ошибках
        /// </summary>
        Error = 0x0010,
        /// <summary>
        /// Детальные сообщения
        /// </summary>
        Verbose = 0x0020,
        /// <summary>
        /// Detail level 2
        /// </summary>
        Detail = 0x0040,
        /// <summary>
        /// Warnings
        /// </summary>
        Warning = 0x0080,
        /// <summary>
        /// Передачи
        /// </summary>
        CommunicationSend = 0x0100,
        /// <summary>
        /// Приемы
        /// </summary>
        CommunicationReceive = 0x0200,
        /// <summary>
        /// Ошибки дисткретов
        /// </summary>
        CommunicationError = 0x0400,
        /// <summary>
        /// File messages
        /// </summary>
        File    = 0x0800,
        /// <summary>
        /// Group-1
        /// </summary>
        Group1   = 0x1000,
        /// <summary>
        /// Group-2
        /// </summary>
        Group2   = 0x2000,
        /// <summary>
        /// Group-3
        /// </summary>
        Group3   = 0x4000,
        /// <summary>
        /// Group-4
        /// </summary>
        Group4   = 0x8000,
        /// <summary>
        /// Input the user has to look at (shown as an error in the program's console)
        /// </summary>
        Input    = 0x10000,
        /// <summary>
        /// Not a message type but a mode flag: the program's console lists exceptions too.
        /// </summary>
        Popup    = 0x20000,

        /// <summary>
        /// Normal level omits Verbose, Detail, the Group flags and Popup.
        /// </summary>
        Level_Normal = Fatal | Assert | Exception | Normal | Error | Warning | Input | CommunicationSend | CommunicationReceive | CommunicationError | File,
        /// <summary>
        /// Verbose level adds Verbose to Level_Normal.
        /// </summary>
        Level_Verbose = Fatal | Assert | Exception | Normal | Error | Warning | Input | Verbose | CommunicationSend | CommunicationReceive | CommunicationError | File,
        /// <summary>
        /// Detailed level adds Detail to Level_Verbose; the Group flags and Popup appear only in Level_All.
        /// </summary>
        Level_Detailed = Fatal | Assert | Exception | Normal | Error | Warning | Input | Verbose | Detail | CommunicationSend | CommunicationReceive | CommunicationError | File,
        /// <summary>
        /// Covers every flag from Fatal through Popup.
        /// </summary>
        Level_All      = 0x3FFFF,
        /// <summary>
        /// No category matches, so nothing passes this mask.
        /// </summary>
        Level_None     = 0,
    }
}
