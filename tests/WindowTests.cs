using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Windows.Forms;
using WorkspaceRelay;
using Xunit;

namespace Tests
{
    /// <summary>Finds a window's controls by the text that the user sees.</summary>
    public static class Ui
    {
        /// <summary>The first control of type T whose text starts with the given text.</summary>
        public static T Find<T>(Control root, string text) where T : Control
        {
            foreach (Control c in root.Controls)
            {
                if (c is T && c.Text.StartsWith(text)) return (T)c;
                T inner = Find<T>(c, text);
                if (inner != null) return inner;
            }
            return null;
        }

        /// <summary>The field in the row of a form table whose caption is the given text.</summary>
        public static T Field<T>(Control root, string caption) where T : Control
        {
            Label l = Find<Label>(root, caption);
            TableLayoutPanel t = (TableLayoutPanel)l.Parent;
            return (T)t.GetControlFromPosition(1, t.GetRow(l)).Controls[0];
        }

        public static void Click(Control root, string text)
        {
            Find<Button>(root, text).PerformClick();
        }
    }

    /// <summary>
    /// Handles each modal dialog that a window opens (message boxes included) with the given
    /// action, from a timer that runs in the dialog's own message loop.
    /// </summary>
    public sealed class Dialogs : IDisposable
    {
        public readonly List<Form> Seen = new List<Form>();
        private readonly Timer timer = new Timer();

        public Dialogs(Action<Form> act)
        {
            timer.Interval = 100;
            timer.Tick += delegate
            {
                foreach (Form f in new ArrayList(Application.OpenForms))
                {
                    if (!f.Modal || !f.Visible || Seen.Contains(f)) continue;
                    Seen.Add(f);
                    act(f);
                }
            };
            timer.Start();
        }

        /// <summary>Answers every dialog with one button, as "Sí" or "Aceptar" would.</summary>
        public static Dialogs Answer(DialogResult r)
        {
            return new Dialogs(delegate(Form f) { f.DialogResult = r; });
        }

        public void Dispose() { timer.Dispose(); }
    }

    public class RelayWindowTests : IClassFixture<StandIn>
    {
        private readonly StandIn g;

        public RelayWindowTests(StandIn g)
        {
            this.g = g;
            Stubs.OnPath();
        }

        /// <summary>A config.ini of its own, with the relay on a free local port and the remote server still Google's.</summary>
        private Settings Saved()
        {
            Settings s = Relay.For(g);
            ConfigStore.BaseDir = s.DataDir;
            s.RemoteHost = "smtp.gmail.com";
            s.RemotePort = 587;
            s.RemoteUser = s.RemotePassword = "";
            ConfigStore.Save(s);
            return s;
        }

        private static bool Listening(Settings s)
        {
            try { return RelayServerTests.Talk(s, "EHLO prueba", "QUIT").Contains("250 "); }
            catch (SocketException) { return false; }
        }

        /// <summary>Closes the window as the user would, answering "Sí" (exit and stop the relay).</summary>
        private static void Exit(MainForm f, Settings s)
        {
            using (Dialogs.Answer(DialogResult.Yes)) f.Close();
            Assert.False(Listening(s));
            Directory.Delete(s.DataDir, true);
        }

        [Fact]
        public void WindowStartsTheRelayAndItsButtonsStopAndStartIt()
        {
            Settings s = Saved();
            MainForm f = new MainForm();
            f.Show();
            try
            {
                Assert.NotNull(Ui.Find<Label>(f, "● ACTIVO   |   Escuchando en el puerto " + s.ListenPort));
                Assert.True(Listening(s));

                Ui.Click(f, "Detener");
                Assert.NotNull(Ui.Find<Label>(f, "● DETENIDO"));
                Assert.False(Listening(s));

                Ui.Click(f, "Iniciar");
                Assert.NotNull(Ui.Find<Label>(f, "● ACTIVO"));
                Assert.True(Listening(s));
            }
            finally { Exit(f, s); }
        }

        [Fact]
        public void SettingsDialogSavesTheAccountAndTheRelayForwardsWithIt()
        {
            Settings s = Saved();
            MainForm f = new MainForm();
            f.Show();
            try
            {
                Dialogs answers = new Dialogs(delegate(Form d)
                {
                    if (!(d is SettingsForm)) { d.DialogResult = DialogResult.Yes; return; }   // "¿Reiniciar el servidor ahora?"
                    Ui.Field<TextBox>(d, "Servidor SMTP").Text = "localhost";
                    Ui.Field<NumericUpDown>(d, "Puerto").Value = g.Smtp;
                    Ui.Field<TextBox>(d, "Usuario (correo Workspace)").Text = StandIn.User;
                    Ui.Field<TextBox>(d, "Contraseña de aplicación").Text = StandIn.Password;
                    Ui.Click(d, "Guardar");
                });
                using (answers) Ui.Click(f, "⚙  Configuración");
                Assert.Equal(2, answers.Seen.Count);

                string ini = File.ReadAllText(Path.Combine(s.DataDir, "config.ini"));
                Assert.Contains("RemoteHost=localhost", ini);
                Assert.DoesNotContain(StandIn.Password, ini);
                int before = g.Arrived().Length;
                Relay.SendLocal(s, "ventana@example.com", "Tras Guardar");
                Relay.WaitFor(() => g.Arrived().Length == before + 1);
                Assert.Contains("Subject: Tras Guardar", File.ReadAllText(g.Arrived()[before]));
            }
            finally { Exit(f, s); }
        }
    }
}
