// Заменитель: члены .NET 7, которых нет в Mono 6.8 (Enumerable.Order с компаратором,
// File.Move с перезаписью). Подключается ссылкой в проекты, которым они нужны.
namespace System.Linq
{
    internal static class NetCompatEnumerable
    {
        public static IOrderedEnumerable<T> Order<T>(this IEnumerable<T> source, IComparer<T>? comparer)
            => source.OrderBy(static item => item, comparer);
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
    }
}
