// Stand-in for Android.App's dialogs: a dialog shows on the device's screen over its activity
// until a button is tapped or it is dismissed.
using System;
using Android.Content;
using Android.Views;

namespace Android.App
{
    /// <summary>
    /// A window over the activity.
    /// </summary>
    public class Dialog : Java.Lang.Object, IDialogInterface
    {
        readonly Context _context;
        View _content;
        bool _cancelable = true;

        public Dialog(Context context)
        {
            _context = context;
        }

        public Context Context
        {
            get { return _context; }
        }

        public bool IsShowing { get; private set; }

        internal View Content
        {
            get { return _content; }
        }

        internal bool Cancelable
        {
            get { return _cancelable; }
        }

        public event EventHandler DismissEvent;
        public event EventHandler CancelEvent;

        public Window Window
        {
            // Each read makes a new Window over the context taken as an activity, with null if it
            // is not one. An Android dialog keeps one window of its own from construction.
            get { return new Window(_context as Activity); }
        }

        public void SetContentView(int layoutResId)
        {
            _content = new LayoutInflater(_context).Inflate(layoutResId, null);
        }

        public void SetContentView(View view)
        {
            _content = view;
        }

        public View FindViewById(int id)
        {
            return _content == null ? null : _content.FindViewById(id);
        }

        public T FindViewById<T>(int id) where T : View
        {
            return (T)FindViewById(id);
        }

        public void SetCancelable(bool flag)
        {
            _cancelable = flag;
        }

        public virtual void Show()
        {
            if (!IsShowing)
            {
                IsShowing = true;
                Android.Device.Device.Current.ShowDialog(this);
            }
        }

        public void Dismiss()
        {
            if (IsShowing)
            {
                IsShowing = false;
                Android.Device.Device.Current.DismissDialog(this);
                if (DismissEvent != null)
                {
                    DismissEvent(this, EventArgs.Empty);
                }
            }
        }

        public void Cancel()
        {
            if (CancelEvent != null)
            {
                CancelEvent(this, EventArgs.Empty);
            }
            Dismiss();
        }
    }

    /// <summary>
    /// A dialog with a title, message and up to three buttons.
    /// </summary>
    public class AlertDialog : Dialog
    {
        internal string _title;
        internal string _message;
        internal int _icon;
        internal readonly string[] _buttons = new string[3];
        internal readonly EventHandler<DialogClickEventArgs>[] _handlers = new EventHandler<DialogClickEventArgs>[3];
        internal string[] _items;
        internal int _checkedItem = -1;
        internal EventHandler<DialogClickEventArgs> _itemHandler;

        /// <summary>
        /// Taps an item of the dialog's list: its handler gets this dialog as sender.
        /// </summary>
        public void Choose(int which)
        {
            _checkedItem = which;
            if (_itemHandler != null)
            {
                _itemHandler(this, new DialogClickEventArgs(which));
            }
        }

        /// <summary>
        /// Android's button constants: positive -1, negative -2, neutral -3.
        /// </summary>
        public const int ButtonPositive = -1;
        public const int ButtonNegative = -2;
        public const int ButtonNeutral = -3;

        protected AlertDialog(Context context) : base(context)
        {
        }

        public void SetButton(int whichButton, string text, EventHandler<DialogClickEventArgs> handler)
        {
            // A button constant outside -1 to -3 throws IndexOutOfRangeException here, where
            // Android throws IllegalArgumentException.
            _buttons[-1 - whichButton] = text;
            _handlers[-1 - whichButton] = handler;
        }

        /// <summary>
        /// Taps a button: its handler gets this dialog as sender; the dialog closes after.
        /// </summary>
        public void Tap(int whichButton)
        {
            var index = -1 - whichButton;
            if (_buttons[index] == null)
            {
                throw new InvalidOperationException("The dialog has no such button");
            }
            if (_handlers[index] != null)
            {
                _handlers[index](this, new DialogClickEventArgs(whichButton));
            }
            Dismiss();
        }

        internal string ButtonText(int whichButton)
        {
            return _buttons[-1 - whichButton];
        }

        public class Builder : Java.Lang.Object
        {
            readonly AlertDialog _dialog;

            public Builder(Context context)
            {
                _dialog = new AlertDialog(context);
            }

            public Builder SetTitle(int titleId) { _dialog._title = _dialog.Context.Resources.GetString(titleId); return this; }
            public Builder SetTitle(string title) { _dialog._title = title; return this; }
            public Builder SetMessage(int messageId) { _dialog._message = _dialog.Context.Resources.GetString(messageId); return this; }
            public Builder SetIcon(int iconId) { _dialog._icon = iconId; return this; }
            public Builder SetCancelable(bool cancelable) { _dialog.SetCancelable(cancelable); return this; }
            public Builder SetView(View view) { _dialog.SetContentView(view); return this; }

            public Builder SetSingleChoiceItems(string[] items, int checkedItem, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog._items = items;
                _dialog._checkedItem = checkedItem;
                _dialog._itemHandler = handler;
                return this;
            }

            public Builder SetPositiveButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetPositiveButton(_dialog.Context.Resources.GetString(textId), handler);
            }

            public Builder SetPositiveButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton(ButtonPositive, text, handler);
                return this;
            }

            public Builder SetNegativeButton(int textId, EventHandler<DialogClickEventArgs> handler)
            {
                return SetNegativeButton(_dialog.Context.Resources.GetString(textId), handler);
            }

            public Builder SetNegativeButton(string text, EventHandler<DialogClickEventArgs> handler)
            {
                _dialog.SetButton(ButtonNegative, text, handler);
                return this;
            }

            public AlertDialog Create()
            {
                // Returns the one dialog the builder made, so a second call gives the same object,
                // whereas Android's builder makes a new dialog on each create.
                return _dialog;
            }

            public AlertDialog Show()
            {
                _dialog.Show();
                return _dialog;
            }
        }
    }
}
