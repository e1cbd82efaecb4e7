// Stand-in for the Liquid library's Dialog: a content control, hidden until shown, with an OK
// button that closes it. Plain: no window is drawn.
using System.Windows;
using System.Windows.Controls;

namespace Liquid
{
    public enum DialogButtons { None, Ok }

    public class DialogEventArgs : System.EventArgs { }

    public delegate void DialogEventHandler(object sender, DialogEventArgs e);

    public class Dialog : ContentControl
    {
        private readonly Button _ok = new Button();

        public Dialog()
        {
            Visibility = Visibility.Collapsed;
            _ok.Click += (sender, e) =>
            {
                if (Visibility == Visibility.Visible)
                {
                    Result = DialogButtons.Ok;
                    Close();
                }
            };
        }

        public DialogButtons Result { get; set; }
        public object OkButtonContent { get { return _ok.Content; } set { _ok.Content = value; } }
        public event DialogEventHandler Closed;

        public void ShowAsModal()
        {
            Result = DialogButtons.None;
            Visibility = Visibility.Visible;
        }

        public void Close()
        {
            Visibility = Visibility.Collapsed;
            Closed?.Invoke(this, new DialogEventArgs());
        }

        /// <summary> The dialog's button of that name; "ok" is the only one. </summary>
        public object GetButton(string name)
        {
            return name == "ok" ? _ok : null;
        }
    }
}
