// Заменитель: члены .NET 5–8, которых нет в Mono 6.8 (Enumerable.Order с компаратором, DistinctBy,
// MaxBy, FirstOrDefault со значением по умолчанию; File.Move с перезаписью; Environment.ProcessId;
// ArgumentNullException.ThrowIfNull, ObjectDisposedException.ThrowIf; Convert.ToHexString;
// SHA256/HMACSHA256.HashData, RandomNumberGenerator.GetBytes(int); TextReader.ReadLineAsync и
// HttpContent.ReadAsStringAsync с токеном отмены; Process.Kill(bool), Process.WaitForExitAsync).
// Подключается ссылкой в проекты, которым они нужны.
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace System.Linq
{
    internal static class NetCompatEnumerable
    {
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> source, IComparer<T>? comparer)
            => source.OrderBy(static item => item, comparer);

        /// <summary>
        /// GroupBy buffers the whole source before yielding the first item, whereas .NET's
        /// DistinctBy yields items as it reads them.
        /// </summary>
        public static IEnumerable<T> DistinctBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
            => source.GroupBy(keySelector).Select(static group => group.First());

        /// <summary>
        /// Unlike .NET, an empty source of a non-nullable value type gives default instead of
        /// throwing InvalidOperationException.
        /// </summary>
        public static T? MaxBy<T, TKey>(this IEnumerable<T> source, Func<T, TKey> keySelector)
            => source.OrderByDescending(keySelector).FirstOrDefault();

        public static T FirstOrDefault<T>(this IEnumerable<T> source, T defaultValue)
        {
            foreach (var item in source) return item;
            return defaultValue;
        }
    }
}

namespace System.IO
{
    internal static class NetCompatFile
    {
        extension(File)
        {
            public static void Move(string sourceFileName, string destFileName, bool overwrite)
            {
                if (overwrite && File.Exists(destFileName)) File.Replace(sourceFileName, destFileName, null);
                else File.Move(sourceFileName, destFileName);
            }
        }

        extension(TextReader reader)
        {
            // Console.In читает синхронно; чтение идёт в пуле, а задача завершается и по отмене.
            public async Task<string?> ReadLineAsync(CancellationToken cancellationToken)
            {
                var cancelled = new TaskCompletionSource<string?>();
                using (cancellationToken.Register(() => cancelled.TrySetCanceled(cancellationToken)))
                    return await await Task.WhenAny(Task.Run(reader.ReadLine), cancelled.Task);
            }
        }
    }
}

namespace System
{
    internal static class NetCompatSystem
    {
        extension(Environment)
        {
            public static int ProcessId => Process.GetCurrentProcess().Id;
        }

        extension(ArgumentNullException)
        {
            public static void ThrowIfNull(object? argument, [CallerArgumentExpression(nameof(argument))] string? paramName = null)
            {
                if (argument is null) throw new ArgumentNullException(paramName);
            }
        }

        extension(ObjectDisposedException)
        {
            public static void ThrowIf(bool condition, object instance)
            {
                if (condition) throw new ObjectDisposedException(instance.GetType().FullName);
            }
        }

        extension(Convert)
        {
            public static string ToHexString(ReadOnlySpan<byte> bytes)
                => BitConverter.ToString(bytes.ToArray()).Replace("-", "");
        }
    }
}

namespace System.Security.Cryptography
{
    internal static class NetCompatCryptography
    {
        extension(SHA256)
        {
            public static byte[] HashData(byte[] source)
            {
                using var sha = SHA256.Create();
                return sha.ComputeHash(source);
            }
        }

        extension(HMACSHA256)
        {
            public static byte[] HashData(byte[] key, byte[] source)
            {
                using var hmac = new HMACSHA256(key);
                return hmac.ComputeHash(source);
            }
        }

        extension(RandomNumberGenerator)
        {
            public static byte[] GetBytes(int count)
            {
                var bytes = new byte[count];
                using var random = RandomNumberGenerator.Create();
                random.GetBytes(bytes);
                return bytes;
            }
        }
    }
}

namespace System.Net.Http
{
    internal static class NetCompatHttpContent
    {
        extension(HttpContent content)
        {
            public Task<string> ReadAsStringAsync(CancellationToken cancellationToken)
            {
                // The token is checked only once, before reading starts; unlike in .NET,
                // cancelling during the read does not stop it.
                cancellationToken.ThrowIfCancellationRequested();
                return content.ReadAsStringAsync();
            }
        }
    }
}

namespace System.Diagnostics
{
    internal static class NetCompatProcess
    {
        extension(Process process)
        {
            // Mono не знает дерева процессов: завершается сам процесс.
            public void Kill(bool entireProcessTree) => process.Kill();

            // Polls HasExited every 50 ms and does not wait, as .NET does, for redirected output
            // and error to be read to the end.
            public async Task WaitForExitAsync(CancellationToken cancellationToken = default)
            {
                while (!process.HasExited) await Task.Delay(50, cancellationToken);
            }
        }
    }
}
