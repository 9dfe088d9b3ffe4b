// The stand-in device's screen and commands: the screen printed as text (activity, title, each
// visible view, menu items, an open dialog), and the taps, typing and keys a person uses.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;
using Android.Widget;

namespace Android.Device
{
    public sealed partial class Device
    {
        #region Screen

        /// <summary>
        /// The screen as text.
        /// </summary>
        public string Screen()
        {
            return Looper.MainLooper.Invoke(() =>
            {
                var text = new StringBuilder();
                var activity = TopActivity;
                if (Crash != null)
                {
                    text.AppendLine("== The app has stopped: " + Crash.GetType().Name + ": " + Crash.Message + " ==");
                }
                if (activity == null)
                {
                    text.AppendLine("== Home screen ==");
                }
                else
                {
                    text.AppendLine("== " + activity.GetType().Name + " \"" + activity.Title + "\" ==");
                    if (activity.Window.Content != null)
                    {
                        Describe(activity.Window.Content, text, 1);
                    }
                    if (activity._menu != null && activity._menu.Size() > 0)
                    {
                        var items = activity._menu.Items.Where(item => item.IsVisible).Select(item => "[" + NameOf(activity, item.ItemId) + " \"" + item.TitleFormatted + "\"" + (item.IsEnabled ? string.Empty : " disabled") + "]");
                        text.AppendLine("menu: " + string.Join(" ", items));
                    }
                }
                var dialog = TopDialog;
                if (dialog != null)
                {
                    text.AppendLine("dialog:");
                    var alert = dialog as AlertDialog;
                    if (alert != null)
                    {
                        if (alert._title != null)
                        {
                            text.AppendLine("  title \"" + alert._title + "\"");
                        }
                        if (alert._message != null)
                        {
                            text.AppendLine("  message \"" + alert._message + "\"");
                        }
                        for (var i = 0; alert._items != null && i < alert._items.Length; i++)
                        {
                            text.AppendLine("  #" + i + " \"" + alert._items[i] + "\"" + (i == alert._checkedItem ? " checked" : string.Empty));
                        }
                        foreach (var button in new[] { AlertDialog.ButtonPositive, AlertDialog.ButtonNegative, AlertDialog.ButtonNeutral })
                        {
                            if (alert.ButtonText(button) != null)
                            {
                                text.AppendLine("  " + ButtonName(button) + " \"" + alert.ButtonText(button) + "\"");
                            }
                        }
                    }
                    if (dialog.Content != null)
                    {
                        Describe(dialog.Content, text, 1);
                    }
                }
                foreach (var note in _notes)
                {
                    text.AppendLine("note: " + note);
                }
                _notes.Clear();
                return text.ToString();
            });
        }

        static string ButtonName(int button)
        {
            return button == AlertDialog.ButtonPositive ? "positive" : button == AlertDialog.ButtonNegative ? "negative" : "neutral";
        }

        static string NameOf(Context context, int id)
        {
            if (id == Android.Resource.Id.Home)
            {
                return "home";
            }
            if (id == Android.Resource.Id.Edit)
            {
                return "edit";
            }
            var name = context.Resources.NameOf(id);
            return name == null ? id.ToString() : name.Value.Value;
        }

        /// <summary>
        /// Prints a view if it says something (an id, text or state) and its visible children;
        /// a pager shows its current page, a list its visible items.
        /// </summary>
        void Describe(View view, StringBuilder text, int depth)
        {
            if (view.Visibility != ViewStates.Visible)
            {
                return;
            }
            var line = new List<string> { view.GetType().Name };
            if (view.IdName != null || (view.Id != 0 && view.Id != -1))
            {
                line.Add(view.IdName ?? NameOf(view.Context, view.Id));
            }
            var textView = view as TextView;
            if (textView != null && (textView.Text.Length > 0 || view is EditText))
            {
                line.Add("\"" + textView.Text.Replace("\n", "\\n") + "\"");
            }
            var state = view.DescribeState();
            if (state.Length > 0)
            {
                line.Add(state);
            }
            var shown = line.Count > 1 || view.HasClickHandler;
            if (shown)
            {
                text.Append(new string(' ', depth * 2)).AppendLine(string.Join(" ", line));
            }
            var childDepth = shown ? depth + 1 : depth;
            var pager = view as Android.Support.V4.View.ViewPager;
            var list = view as AdapterView;
            if (pager != null)
            {
                var page = pager.CurrentPageView;
                if (page != null)
                {
                    Describe(page, text, childDepth);
                }
            }
            else if (list != null)
            {
                foreach (var item in list.VisibleViews)
                {
                    text.Append(new string(' ', childDepth * 2)).AppendLine("#" + item.Key);
                    Describe(item.Value, text, childDepth + 1);
                }
            }
            else if (view is ViewGroup)
            {
                foreach (var child in ((ViewGroup)view).Children)
                {
                    Describe(child, text, childDepth);
                }
            }
        }

        #endregion

        #region Finding views

        /// <summary>
        /// The first shown view with that id name on the top activity, or in its open dialog.
        /// </summary>
        public View FindView(string idName, int index = 1)
        {
            return Looper.MainLooper.Invoke(() =>
            {
                var found = new List<View>();
                var dialog = TopDialog;
                if (dialog != null && dialog.Content != null)
                {
                    Find(dialog.Content, idName, found);
                }
                var activity = TopActivity;
                if (activity != null && activity.Window.Content != null)
                {
                    Find(activity.Window.Content, idName, found);
                }
                return found.Count >= index ? found[index - 1] : null;
            });
        }

        void Find(View view, string idName, List<View> found)
        {
            if (view.Visibility != ViewStates.Visible)
            {
                return;
            }
            if ((view.IdName ?? (view.Id == 0 ? null : NameOf(view.Context, view.Id))) == idName)
            {
                found.Add(view);
            }
            IEnumerable<View> children;
            var pager = view as Android.Support.V4.View.ViewPager;
            if (pager != null)
            {
                children = pager.CurrentPageView == null ? new View[0] : new[] { pager.CurrentPageView };
            }
            else if (view is AdapterView)
            {
                children = ((AdapterView)view).VisibleViews.Select(pair => pair.Value);
            }
            else if (view is ViewGroup)
            {
                children = ((ViewGroup)view).Children;
            }
            else
            {
                children = new View[0];
            }
            foreach (var child in children)
            {
                Find(child, idName, found);
            }
        }

        View RequireView(string idName, int index = 1)
        {
            var view = FindView(idName, index);
            if (view == null)
            {
                throw new ArgumentException("No view " + idName + " on the screen");
            }
            return view;
        }

        #endregion

        #region Commands

        /// <summary>
        /// Taps a view (the index-th shown with that id), or an open dialog's button (positive,
        /// negative, neutral). The click goes to the view or the nearest ancestor that takes
        /// clicks, as a touch does.
        /// </summary>
        public void Tap(string idName, int index = 1)
        {
            var alert = TopDialog as AlertDialog;
            var button = idName == "positive" ? AlertDialog.ButtonPositive : idName == "negative" ? AlertDialog.ButtonNegative : idName == "neutral" ? AlertDialog.ButtonNeutral : 0;
            if (alert != null && button != 0)
            {
                Run(() => alert.Tap(button));
                return;
            }
            var view = RequireView(idName, index);
            Run(() =>
            {
                if (!view.Enabled)
                {
                    return;
                }
                var now = SystemClock.UptimeMillis();
                var handled = view.DispatchTouchEvent(MotionEvent.Obtain(now, now, MotionEventActions.Down, 1, 1, 0));
                view.DispatchTouchEvent(MotionEvent.Obtain(now, now + 50, MotionEventActions.Up, 1, 1, 0));
                var target = view;
                while (target != null && !target.HasClickHandler && !(target.Parent is AdapterView))
                {
                    target = target.Parent as View;
                }
                if (target != null && target.HasClickHandler)
                {
                    target.PerformClick();
                }
                else if (!handled)
                {
                    ClickInList(view);
                }
            });
        }

        /// <summary>
        /// A tap on a list's row reaches the list as an item click.
        /// </summary>
        void ClickInList(View view)
        {
            for (var current = view; current != null; current = current.Parent as View)
            {
                var list = current.Parent as AdapterView;
                if (list != null)
                {
                    var position = list.VisibleViews.First(pair => pair.Value == current).Key;
                    list.PerformItemClick(current, position, list.GetItemIdAtPosition(position));
                    return;
                }
            }
        }

        /// <summary>
        /// Presses a view for a time: touch down, wait, touch up (a long click past 500 ms).
        /// </summary>
        public void Hold(string idName, int milliseconds)
        {
            var view = RequireView(idName);
            var down = SystemClock.UptimeMillis();
            Run(() => view.DispatchTouchEvent(MotionEvent.Obtain(down, down, MotionEventActions.Down, 1, 1, 0)));
            Thread.Sleep(milliseconds);
            Run(() =>
            {
                if (milliseconds >= 500)
                {
                    view.PerformLongClick();
                }
                view.DispatchTouchEvent(MotionEvent.Obtain(down, SystemClock.UptimeMillis(), MotionEventActions.Up, 1, 1, 0));
            });
        }

        /// <summary>
        /// Replaces a text field's text, as typing it does.
        /// </summary>
        public void Type(string idName, string text)
        {
            var view = RequireView(idName) as TextView;
            if (view == null)
            {
                throw new ArgumentException(idName + " is not a text field");
            }
            Run(() =>
            {
                view.RequestFocus();
                view.Text = text;
            });
        }

        /// <summary>
        /// Taps the item at a position of a list or grid.
        /// </summary>
        public void Item(string idName, int position)
        {
            var alert = TopDialog as AlertDialog;
            if (idName == "dialog" && alert != null)
            {
                Run(() => alert.Choose(position));
                return;
            }
            var list = RequireView(idName) as AdapterView;
            if (list == null)
            {
                throw new ArgumentException(idName + " is not a list");
            }
            if (position < 0 || position >= list.Count)
            {
                throw new ArgumentException("No item " + position + " in " + idName + " (items " + list.Count + ")");
            }
            Run(() =>
            {
                var view = list.ViewAtPosition(position);
                if (view == null)
                {
                    ((AbsListView)list).ScrollToPosition(position);
                    view = list.ViewAtPosition(position);
                }
                list.PerformItemClick(view, position, list.GetItemIdAtPosition(position));
            });
        }

        /// <summary>
        /// Scrolls a list so that a position is the first shown; in a horizontal scroll view (the
        /// view or one inside it), scrolls the position-th item of its content (spaces aside) to
        /// where the first one was.
        /// </summary>
        public void Scroll(string idName, int position)
        {
            var view = RequireView(idName);
            var list = view as AbsListView;
            if (list != null)
            {
                Run(() => list.ScrollToPosition(position));
                return;
            }
            var scroller = Descendants(view).OfType<HorizontalScrollView>().FirstOrDefault();
            if (scroller == null)
            {
                throw new ArgumentException(idName + " does not scroll");
            }
            Run(() =>
            {
                var items = ((ViewGroup)scroller.GetChildAt(0)).Children.Where(child => !(child is Space)).ToList();
                scroller.ScrollTo(items[position].Left - items[0].Left, 0);
            });
        }

        static IEnumerable<View> Descendants(View view)
        {
            yield return view;
            if (view is ViewGroup)
            {
                foreach (var child in ((ViewGroup)view).Children.SelectMany(Descendants))
                {
                    yield return child;
                }
            }
        }

        /// <summary>
        /// Swipes a pager to a page (counted from 1, as the screen shows them).
        /// </summary>
        public void Swipe(string idName, int page)
        {
            var pager = RequireView(idName) as Android.Support.V4.View.ViewPager;
            if (pager == null)
            {
                throw new ArgumentException(idName + " is not a pager");
            }
            Run(() => pager.SetCurrentItem(page - 1, true));
        }

        /// <summary>
        /// Selects an options menu item: the activity first, then its fragments.
        /// </summary>
        public void Menu(string idName)
        {
            var activity = TopActivity;
            var item = activity == null || activity._menu == null ? null : activity._menu.Items.FirstOrDefault(i => NameOf(activity, i.ItemId) == idName && i.IsVisible);
            if (item == null)
            {
                throw new ArgumentException("No menu item " + idName);
            }
            Run(() =>
            {
                if (item.IsEnabled)
                {
                    SelectItem(activity, item);
                }
            });
        }

        static void SelectItem(Activity activity, IMenuItem item)
        {
            if (!activity.OnOptionsItemSelected(item))
            {
                activity.DispatchOptionsItemSelected(item);
            }
        }

        /// <summary>
        /// The action bar's up button.
        /// </summary>
        public void Up()
        {
            Run(() =>
            {
                var activity = TopActivity;
                if (activity != null)
                {
                    SelectItem(activity, new Android.Views.Menu(activity).Add(0, Android.Resource.Id.Home, 0, "Up"));
                }
            });
        }

        /// <summary>
        /// The back key: closes an open dialog, else goes to the activity.
        /// </summary>
        public void Back()
        {
            Run(() =>
            {
                var dialog = TopDialog;
                if (dialog != null)
                {
                    if (dialog.Cancelable)
                    {
                        dialog.Cancel();
                    }
                    return;
                }
                var activity = TopActivity;
                if (activity != null)
                {
                    activity.OnBackPressed();
                }
            });
        }

        /// <summary>
        /// Opens a link, as tapping it elsewhere on the phone does.
        /// </summary>
        public void Open(string uri)
        {
            Run(() =>
            {
                var intent = new Intent(Intent.ActionView, Android.Net.Uri.Parse(uri));
                intent.AddCategory(Intent.CategoryBrowsable);
                intent.AddFlags(ActivityFlags.NewTask);
                StartActivity(Application.Context ?? new Context(), intent, -1, null);
            });
        }

        /// <summary>
        /// Waits until a view with that id name (or a dialog button) is shown.
        /// </summary>
        public bool Wait(string idName, double seconds = 30)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (DateTime.UtcNow < deadline)
            {
                if (FindView(idName) != null || (TopDialog is AlertDialog && (idName == "positive" || idName == "negative" || idName == "neutral")))
                {
                    Settle();
                    return true;
                }
                Thread.Sleep(100);
            }
            return false;
        }

        /// <summary>
        /// Turns the device off: the apps' OnTerminate runs, as on an emulator.
        /// </summary>
        public void Quit()
        {
            Run(() =>
            {
                foreach (var package in _packages.Where(p => p.Application != null))
                {
                    package.Application.OnTerminate();
                }
            });
            Thread.Sleep(300);
        }

        /// <summary>
        /// Runs one command line; returns false for quit.
        /// </summary>
        public bool Execute(string line)
        {
            var parts = line.Trim().Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0)
            {
                return true;
            }
            var argument = parts.Length > 1 ? parts[1] : null;
            var rest = parts.Length > 2 ? parts[2] : null;
            switch (parts[0])
            {
                case "tap": Tap(argument, rest == null ? 1 : int.Parse(rest)); break;
                case "type": Type(argument, rest ?? string.Empty); break;
                case "item": Item(argument, int.Parse(rest)); break;
                case "hold": Hold(argument, int.Parse(rest)); break;
                case "menu": Menu(argument); break;
                case "back": Back(); break;
                case "up": Up(); break;
                case "swipe": Swipe(argument, int.Parse(rest)); break;
                case "scroll": Scroll(argument, int.Parse(rest)); break;
                case "open": Open(argument); break;
                case "wait":
                    if (!Wait(argument, rest == null ? 30 : double.Parse(rest, System.Globalization.CultureInfo.InvariantCulture)))
                    {
                        Log("timed out waiting for " + argument);
                    }
                    break;
                case "screen": Settle(); break;
                case "quit": Quit(); return false;
                default: throw new ArgumentException("Unknown command: " + parts[0]);
            }
            return true;
        }

        #endregion
    }
}

namespace Android.OS
{
    public static class SystemClock
    {
        /// <summary>
        /// The clock starts when this class is first used, so uptime here counts from that moment,
        /// unlike Android, where UptimeMillis counts from boot.
        /// </summary>
        static readonly System.Diagnostics.Stopwatch __clock = System.Diagnostics.Stopwatch.StartNew();

        public static long UptimeMillis()
        {
            return __clock.ElapsedMilliseconds;
        }
    }
}
