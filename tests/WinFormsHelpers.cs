using System;
using System.Reflection;
using System.Windows.Forms;

namespace Tests
{
    /// <summary>Reaches a form's own controls and handlers, as a click or a key would.</summary>
    internal static class Ui
    {
        private const BindingFlags Any = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;

        public static T Get<T>(object form, string field)
        {
            var type = form.GetType();
            while (type.GetField(field, Any) == null)
                type = type.BaseType;
            return (T)type.GetField(field, Any).GetValue(form);
        }

        public static void Call(object form, string handler, EventArgs e = null) =>
            form.GetType().GetMethod(handler, Any).Invoke(form, new object[] { null, e ?? EventArgs.Empty });

        /// <summary>Runs action while a modal dialog is up and answers the dialog from a timer tick.</summary>
        public static void WhileModal(Action action, Action answer)
        {
            var timer = new Timer { Interval = 200 };
            timer.Tick += (s, e) => { timer.Stop(); answer(); };
            timer.Start();
            action();
            timer.Dispose();
        }

        /// <summary>Picks path in Mono's file dialog, as a user types it and presses Open.</summary>
        public static void ChooseFile(FileDialog dialog, string path)
        {
            Get<ComboBox>(dialog, "fileNameComboBox").Text = path;
            Get<Button>(dialog, "openSaveButton").PerformClick();
        }
    }
}
