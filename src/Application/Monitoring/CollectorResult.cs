/*
 * Holds the outcome of one data collection. It is Success with a value, Failed with a code and
 * message, or Unavailable with a code and a fixed message. The private constructor means only the
 * three factories create instances.
 */
namespace LanShareAssistant.Application.Monitoring
{
    public sealed class CollectorResult<T>
    {
        public CollectorStatus Status { get; private set; }
        public T Value { get; private set; }
        public string Code { get; private set; }
        public string Message { get; private set; }

        private CollectorResult(CollectorStatus status, T value, string code, string message)
        {
            Status = status;
            Value = value;
            Code = code;
            Message = message;
        }

        public static CollectorResult<T> Success(T value)
        {
            return new CollectorResult<T>(CollectorStatus.Success, value, string.Empty, string.Empty);
        }

        /// <summary>
        /// Value is default(T) for both non-success kinds, so check Status before reading it.
        /// </summary>
        public static CollectorResult<T> Failure(string code, string message)
        {
            return new CollectorResult<T>(CollectorStatus.Failed, default(T), code, message);
        }

        public static CollectorResult<T> Unavailable(string code)
        {
            return new CollectorResult<T>(CollectorStatus.Unavailable, default(T), code, "当前系统不提供此数据。");
        }
    }
}
