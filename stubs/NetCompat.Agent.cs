// Заменитель для агента: члены .NET 5–8, которых нет в Mono 6.8.
// - System.Runtime.Loader (AssemblyLoadContext, AssemblyDependencyResolver): модуль грузится через
//   Assembly.LoadFrom, его зависимости ищутся в папке модуля, а имена, на которые контекст отвечает
//   null (RalreDex.Agent.Abstractions), получают уже загруженную агентом сборку. Выгрузки нет:
//   Unload только отключает контекст.
// - AesGcm (в Mono каждый вызов бросает PlatformNotSupportedException): AES-GCM из BouncyCastle.
// - DateOnly в объёме LocalStorageService; Rfc2898DeriveBytes.Pbkdf2;
//   HttpRequestException.StatusCode (читает PlatformApiException.StatusCode).
using System.Globalization;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Engines;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;
using RalreDex.Agent;

namespace RalreDex.Agent
{
    /// <summary>
    /// Unlike .NET's AesGcm, the constructor checks neither key nor tag size, so a bad size fails
    /// only inside BouncyCastle on the first Encrypt or Decrypt. Dispose does nothing, and the
    /// instance stays usable instead of throwing ObjectDisposedException.
    /// </summary>
    internal sealed class AesGcm(byte[] key, int tagSizeInBytes) : IDisposable
    {
        public void Encrypt(byte[] nonce, byte[] plaintext, byte[] ciphertext, byte[] tag, byte[]? associatedData = null)
        {
            var output = Run(true, nonce, plaintext, associatedData);
            Buffer.BlockCopy(output, 0, ciphertext, 0, plaintext.Length);
            Buffer.BlockCopy(output, plaintext.Length, tag, 0, tagSizeInBytes);
        }

        public void Decrypt(byte[] nonce, byte[] ciphertext, byte[] tag, byte[] plaintext, byte[]? associatedData = null)
        {
            try
            {
                var output = Run(false, nonce, [.. ciphertext, .. tag], associatedData);
                Buffer.BlockCopy(output, 0, plaintext, 0, output.Length);
            }
            catch (InvalidCipherTextException exception)
            {
                // On a tag mismatch, .NET 8 throws AuthenticationTagMismatchException and zeroes
                // plaintext. Here a plain CryptographicException is thrown, and plaintext keeps
                // whatever it held before.
                throw new CryptographicException(exception.Message, exception);
            }
        }

        private byte[] Run(bool encrypt, byte[] nonce, byte[] input, byte[]? associatedData)
        {
            var gcm = new GcmBlockCipher(new AesEngine());
            gcm.Init(encrypt, new AeadParameters(new KeyParameter(key), tagSizeInBytes * 8, nonce, associatedData));
            var output = new byte[gcm.GetOutputSize(input.Length)];
            var length = gcm.ProcessBytes(input, 0, input.Length, output, 0);
            gcm.DoFinal(output, length);
            return output;
        }

        public void Dispose() { }
    }
}

namespace System
{
    /// <summary>
    /// As a record struct, ToString prints the wrapped DateTime in record form, not the plain date
    /// string that .NET's DateOnly gives.
    /// </summary>
    internal readonly record struct DateOnly(DateTime Date)
    {
        public static DateOnly FromDateTime(DateTime dateTime) => new(dateTime.Date);

        public DateOnly AddDays(int value) => new(Date.AddDays(value));

        public static bool TryParseExact(string? s, string format, IFormatProvider? provider, DateTimeStyles style, out DateOnly result)
        {
            var parsed = DateTime.TryParseExact(s, format, provider, style, out var date);
            result = new(date.Date);
            return parsed;
        }

        public static bool operator <=(DateOnly left, DateOnly right) => left.Date <= right.Date;
        public static bool operator >=(DateOnly left, DateOnly right) => left.Date >= right.Date;
    }
}

namespace System.Security.Cryptography
{
    internal static class NetCompatPbkdf2
    {
        extension(Rfc2898DeriveBytes)
        {
            public static byte[] Pbkdf2(string password, byte[] salt, int iterations, HashAlgorithmName hashAlgorithm, int outputLength)
            {
                using var derive = new Rfc2898DeriveBytes(password, salt, iterations, hashAlgorithm);
                return derive.GetBytes(outputLength);
            }
        }
    }
}

namespace System.Net.Http
{
    internal static class NetCompatHttpRequestException
    {
        extension(HttpRequestException exception)
        {
            // Only a PlatformApiException yields a status here; every other HttpRequestException
            // gives null, whereas .NET returns the status the exception was created with.
            public HttpStatusCode? StatusCode => exception is PlatformApiException platform ? (HttpStatusCode)platform.StatusCode : null;
        }
    }
}

namespace System.Runtime.Loader
{
    internal abstract class AssemblyLoadContext
    {
        private static readonly List<AssemblyLoadContext> Contexts = [];
        private readonly HashSet<Assembly> _assemblies = [];

        static AssemblyLoadContext() => AppDomain.CurrentDomain.AssemblyResolve += Resolve;

        protected AssemblyLoadContext(bool isCollectible = false)
        {
            lock (Contexts) Contexts.Add(this);
        }

        protected virtual Assembly? Load(AssemblyName assemblyName) => null;

        protected virtual IntPtr LoadUnmanagedDll(string unmanagedDllName) => IntPtr.Zero;

        // Mono сам ищет неуправляемые библиотеки; LoadUnmanagedDll здесь не вызывается.
        protected IntPtr LoadUnmanagedDllFromPath(string unmanagedDllPath) => throw new PlatformNotSupportedException();

        public Assembly LoadFromAssemblyPath(string assemblyPath)
        {
            var assembly = Assembly.LoadFrom(assemblyPath);
            lock (Contexts) _assemblies.Add(assembly);
            return assembly;
        }

        public void Unload()
        {
            lock (Contexts) Contexts.Remove(this);
        }

        private static Assembly? Resolve(object? sender, ResolveEventArgs args)
        {
            var name = new AssemblyName(args.Name);
            AssemblyLoadContext[] contexts;
            lock (Contexts) contexts = [.. Contexts.Where(context => args.RequestingAssembly is null || context._assemblies.Contains(args.RequestingAssembly))];
            foreach (var context in contexts)
            {
                if (context.Load(name) is { } assembly) return assembly;
            }

            return contexts.Length == 0 ? null : AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(loaded => string.Equals(loaded.GetName().Name, name.Name, StringComparison.Ordinal));
        }
    }

    internal sealed class AssemblyDependencyResolver(string componentAssemblyPath)
    {
        private readonly string _directory = Path.GetDirectoryName(Path.GetFullPath(componentAssemblyPath))!;

        public string? ResolveAssemblyToPath(AssemblyName assemblyName)
        {
            var path = Path.Combine(_directory, assemblyName.Name + ".dll");
            return File.Exists(path) ? path : null;
        }

        public string? ResolveUnmanagedDllToPath(string unmanagedDllName)
        {
            var path = Path.Combine(_directory, unmanagedDllName);
            return File.Exists(path) ? path : null;
        }
    }
}
