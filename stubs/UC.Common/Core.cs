// Stand-in for the host's UC.Common framework: common enums, exceptions, logging, preferences and the platform (user dialogs).
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace UC.Common
{
    public enum CallState { None, Ringing, Proceeding, CallingOut, Answered, AnsweredElsewhere, OnHold, Connected }

    public enum CallDirection { Incoming, Outgoing }

    [Flags]
    public enum CallAction
    {
        Answer = 1,
        Drop = 2,
        Hold = 4,
        Unhold = 8,
        Transfer = 16,
        IndirectTransfer = 32,
        Park = 64,
        OpenPark = 128
    }

    public enum DataDirection { Send, ToDevice, FromDevice }

    public static class Galnotec
    {
        /// <summary>{0}: the call key, {1}: the timeout in milliseconds.</summary>
        public const string TimeoutExceptionPattern = "Call {0} was not created within {1} ms";
    }
}

namespace UC.Common.Exceptions
{
    /// <summary>The server's definite answer that the sign-in cannot succeed (the host stops retrying).</summary>
    public class AuthoritiveFailureException : Exception
    {
        public enum FailureType { InvalidCredentials }

        public AuthoritiveFailureException(FailureType failure, Exception inner = null)
            : base($"Authoritive failure: {failure}", inner)
        {
            Failure = failure;
        }

        public FailureType Failure { get; }
    }

    /// <summary>A non-success HTTP answer.</summary>
    public class HttpResponseException : Exception
    {
        public HttpResponseException(HttpStatusCode statusCode, string message)
            : base(message)
        {
            StatusCode = statusCode;
        }

        public HttpStatusCode StatusCode { get; }
    }
}

namespace UC.Common.Logging
{
    public static class LoggingConfiguration
    {
        public enum RuleId { Extensions }
    }

    /// <summary>Writes to System.Diagnostics.Trace (silent unless the host adds a listener).</summary>
    public static class Logger
    {
        public static void Trace([CallerMemberName] string member = null) => Write("TRACE", member);

        public static void Trace(string message, string cls, string member) => Write("TRACE", $"{cls}.{member}: {message}");

        public static void Debug(string message) => Write("DEBUG", message);

        public static void Error(LoggingConfiguration.RuleId rule, string tag, string message) => Write("ERROR", $"[{rule}] {tag} {message}");

        internal static void Write(string level, string text) =>
            System.Diagnostics.Trace.WriteLine($"{DateTime.Now:HH:mm:ss.fff} {level} {text}");
    }

    /// <summary>Logs the data exchanged with a device or server.</summary>
    public static class DataLogger
    {
        public static void Log(string id, DataDirection direction, string text) => Logger.Write("DATA", $"{id} {direction}: {text}");
    }
}

namespace UC.Common.Preferences
{
    /// <summary>The host's stored preferences: in memory, keyed by (tag, key).</summary>
    public sealed class Preferences
    {
        private readonly ConcurrentDictionary<(string Tag, string Key), object> _values = new ConcurrentDictionary<(string, string), object>();

        public static Preferences Default { get; } = new Preferences();

        public string GetString(string key, string tag) => _values.TryGetValue((tag, key), out var value) ? value as string : null;

        public void SetString(string key, string value, string tag) => Set(key, value, tag);

        public DateTime? GetDateTime(string key, string tag) => _values.TryGetValue((tag, key), out var value) && value is DateTime d ? d : null;

        public void SetDateTime(string key, DateTime value, string tag) => Set(key, value, tag);

        private void Set(string key, object value, string tag)
        {
            if (value == null)
                _values.TryRemove((tag, key), out _);
            else
                _values[(tag, key)] = value;
        }
    }
}

namespace UC.Common.Platform.Dialogs
{
    public interface IInputDialog
    {
        /// <summary>Asks the user for one line of text; null or empty when the user gives none.</summary>
        Task<string> ShowInputDialog(string title, string message, string defaultValue);
    }
}

namespace UC.Common.Platform
{
    using UC.Common.Platform.Dialogs;

    /// <summary>The host's user interface: here the console.</summary>
    public sealed class Platform : IInputDialog
    {
        public static Platform Current { get; } = new Platform();

        public async Task<string> ShowInputDialog(string title, string message, string defaultValue)
        {
            Console.Out.WriteLine(string.IsNullOrEmpty(defaultValue) ? $"{title}: {message}" : $"{title}: {message} [{defaultValue}]");
            Console.Out.Flush();
            var line = await Task.Run(() => Console.In.ReadLine());
            return line == string.Empty ? defaultValue : line;
        }
    }
}
