// Заменитель: то, что в .NET 6+ даёт Windows Forms, а в Mono 6.8 нет: ApplicationConfiguration
// (создаётся SDK) и TextBox.PlaceholderText (Mono не рисует подсказку: значение только хранится
// при поле и никогда не попадает в Text). Подключается ссылкой в проекты с формами.
using System.Runtime.CompilerServices;
using System.Windows.Forms;

internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

namespace System.Windows.Forms
{
    internal static class NetCompatTextBox
    {
        private static readonly ConditionalWeakTable<TextBox, string> Placeholders = new();

        extension(TextBox box)
        {
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(box, out var text) ? text : string.Empty;
                set
                {
                    Placeholders.Remove(box);
                    Placeholders.Add(box, value);
                }
            }
        }
    }
}
