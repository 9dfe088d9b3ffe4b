// Stand-in for the Android Support v4 library's fragments: a fragment manager runs the support
// library's lifecycle for the fragments its transactions add, replace and remove (child fragment
// managers included), following its host's state. Transactions commit on the main looper.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.OS;
using Android.Views;

namespace Android.Support.V4.App
{
    using View = Android.Views.View;

    /// <summary>
    /// Lifecycle states, in order.
    /// </summary>
    internal enum FragmentState
    {
        Initializing = 0,
        Created = 1,
        ActivityCreated = 2,
        Started = 3,
        Resumed = 4
    }

    /// <summary>
    /// A part of an activity's screen with its own lifecycle.
    /// </summary>
    public class Fragment : Java.Lang.Object
    {
        internal FragmentState _state;
        internal FragmentManager _manager;
        internal FragmentManager _childManager;
        internal int _containerId;
        internal bool _removing;
        internal bool _menuVisible = true;
        View _view;
        bool _userVisibleHint = true;

        public Fragment()
        {
        }

        public FragmentActivity Activity
        {
            get { return _manager == null ? null : _manager.Activity; }
        }

        public Context Context
        {
            get { return Activity; }
        }

        public Android.Content.Res.Resources Resources
        {
            get
            {
                if (Activity == null)
                {
                    throw new Java.Lang.IllegalStateException("Fragment " + this + " not attached to Activity");
                }
                return Activity.Resources;
            }
        }

        public Bundle Arguments { get; set; }
        public string Tag { get; internal set; }
        public bool HasOptionsMenu { get; set; }

        public View View
        {
            get { return _view; }
        }

        public bool IsAdded
        {
            get { return _manager != null && !_removing && _state >= FragmentState.Created; }
        }

        /// <summary>
        /// The manager of this fragment's own child fragments.
        /// </summary>
        public FragmentManager ChildFragmentManager
        {
            get { return _childManager ?? (_childManager = new FragmentManager(this)); }
        }

        public virtual bool UserVisibleHint
        {
            get { return _userVisibleHint; }
            set { _userVisibleHint = value; }
        }

        public void SetMenuVisibility(bool menuVisible)
        {
            // Only the flag changes here; the support library also invalidates the host's options
            // menu when the value changes on an added, shown fragment that has an options menu.
            _menuVisible = menuVisible;
        }

        public void StartActivity(Intent intent)
        {
            // A detached fragment ends in a NullReferenceException here, unlike the support
            // library, which throws IllegalStateException ("not attached to Activity").
            Activity.StartActivity(intent);
        }

        public void StartActivityForResult(Intent intent, int requestCode)
        {
            Android.Device.Device.Current.StartActivity(Activity, intent, requestCode, this);
        }

        public virtual void OnAttach(Android.App.Activity activity)
        {
        }

        public virtual void OnAttach(Context context)
        {
        }

        public virtual void OnCreate(Bundle savedInstanceState)
        {
        }

        public virtual View OnCreateView(LayoutInflater inflater, ViewGroup container, Bundle savedInstanceState)
        {
            return null;
        }

        public virtual void OnViewCreated(View view, Bundle savedInstanceState)
        {
        }

        public virtual void OnActivityCreated(Bundle savedInstanceState)
        {
        }

        public virtual void OnViewStateRestored(Bundle savedInstanceState)
        {
        }

        public virtual void OnStart()
        {
        }

        public virtual void OnResume()
        {
        }

        public virtual void OnPause()
        {
        }

        public virtual void OnStop()
        {
        }

        public virtual void OnDestroyView()
        {
        }

        public virtual void OnDestroy()
        {
        }

        public virtual void OnDetach()
        {
        }

        public virtual void OnSaveInstanceState(Bundle outState)
        {
        }

        public virtual void OnActivityResult(int requestCode, int resultCode, Intent data)
        {
        }

        public virtual void OnCreateOptionsMenu(IMenu menu, MenuInflater inflater)
        {
        }

        public virtual void OnPrepareOptionsMenu(IMenu menu)
        {
        }

        public virtual bool OnOptionsItemSelected(IMenuItem item)
        {
            return false;
        }

        internal void SetView(View view)
        {
            _view = view;
        }

        public override string ToString()
        {
            return GetType().Name + "{" + GetHashCode().ToString("x") + "}";
        }
    }

    /// <summary>
    /// Adds, replaces and removes fragments; commits on the main looper.
    /// </summary>
    public class FragmentTransaction : Java.Lang.Object
    {
        readonly FragmentManager _manager;
        readonly List<Action> _operations = new List<Action>();
        bool _committed;

        internal FragmentTransaction(FragmentManager manager)
        {
            _manager = manager;
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment)
        {
            return Add(containerViewId, fragment, null);
        }

        public FragmentTransaction Add(int containerViewId, Fragment fragment, string tag)
        {
            _operations.Add(() => _manager.AddFragment(containerViewId, fragment, tag));
            return this;
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment)
        {
            return Replace(containerViewId, fragment, null);
        }

        public FragmentTransaction Replace(int containerViewId, Fragment fragment, string tag)
        {
            _operations.Add(() =>
            {
                foreach (var old in _manager.Fragments.Where(f => f._containerId == containerViewId).ToList())
                {
                    _manager.RemoveFragment(old);
                }
                _manager.AddFragment(containerViewId, fragment, tag);
            });
            return this;
        }

        public FragmentTransaction Remove(Fragment fragment)
        {
            _operations.Add(() => _manager.RemoveFragment(fragment));
            return this;
        }

        /// <summary>
        /// Both animation resources are ignored in this stub; the support library plays them when
        /// the transaction's fragments enter and exit.
        /// </summary>
        public FragmentTransaction SetCustomAnimations(int enter, int exit)
        {
            return this;
        }

        public int Commit()
        {
            if (_committed)
            {
                throw new Java.Lang.IllegalStateException("commit already called");
            }
            _committed = true;
            _manager.Enqueue(this);
            // This always returns 0, unlike the support library, which returns the back stack
            // entry's identifier, or a negative number when the transaction was not added to the
            // back stack.
            return 0;
        }

        public int CommitAllowingStateLoss()
        {
            // Commit here never checks whether the host's state was saved, so it behaves like this
            // method, unlike the support library, where Commit throws IllegalStateException after
            // state is saved.
            return Commit();
        }

        public void CommitNow()
        {
            _committed = true;
            Run();
        }

        public void CommitNowAllowingStateLoss()
        {
            CommitNow();
        }

        internal void Run()
        {
            foreach (var operation in _operations)
            {
                operation();
            }
        }
    }

    /// <summary>
    /// Keeps an activity's (or a fragment's) fragments in step with its state.
    /// </summary>
    public class FragmentManager : Java.Lang.Object
    {
        readonly FragmentActivity _activity;
        readonly Fragment _parent;
        readonly List<Fragment> _fragments = new List<Fragment>();
        readonly List<FragmentTransaction> _pending = new List<FragmentTransaction>();
        FragmentState _state;
        bool _executeScheduled;

        internal FragmentManager(FragmentActivity activity)
        {
            _activity = activity;
        }

        internal FragmentManager(Fragment parent)
        {
            _parent = parent;
            _state = parent._state;
        }

        internal FragmentActivity Activity
        {
            get { return _activity ?? (_parent._manager == null ? null : _parent._manager.Activity); }
        }

        public IList<Fragment> Fragments
        {
            get { return _fragments.ToList(); }
        }

        public FragmentTransaction BeginTransaction()
        {
            return new FragmentTransaction(this);
        }

        public bool ExecutePendingTransactions()
        {
            List<FragmentTransaction> pending;
            lock (_pending)
            {
                pending = _pending.ToList();
                _pending.Clear();
            }
            foreach (var transaction in pending)
            {
                transaction.Run();
            }
            return pending.Count > 0;
        }

        internal void Enqueue(FragmentTransaction transaction)
        {
            lock (_pending)
            {
                _pending.Add(transaction);
                if (_executeScheduled)
                {
                    return;
                }
                _executeScheduled = true;
            }
            Looper.MainLooper.Post(() =>
            {
                lock (_pending)
                {
                    _executeScheduled = false;
                }
                ExecutePendingTransactions();
            });
        }

        ViewGroup Container(int id)
        {
            if (id == 0)
            {
                return null;
            }
            View found = _parent != null ? (_parent.View == null ? null : _parent.View.FindViewById(id)) : _activity.FindViewById(id);
            if (found == null)
            {
                throw new Java.Lang.IllegalArgumentException("No view found for id 0x" + id.ToString("x") + " for fragment");
            }
            return (ViewGroup)found;
        }

        internal void AddFragment(int containerId, Fragment fragment, string tag)
        {
            fragment._manager = this;
            fragment._containerId = containerId;
            fragment._removing = false;
            fragment.Tag = tag;
            // Adding a fragment already in the list adds it a second time, unlike the support
            // library, which throws IllegalStateException ("Fragment already added").
            _fragments.Add(fragment);
            MoveToState(fragment, _state);
            InvalidateMenu(fragment);
        }

        internal void RemoveFragment(Fragment fragment)
        {
            if (!_fragments.Contains(fragment))
            {
                return;
            }
            MoveToState(fragment, FragmentState.Initializing);
            _fragments.Remove(fragment);
            fragment._removing = true;
            InvalidateMenu(fragment);
            fragment._manager = null;
        }

        void InvalidateMenu(Fragment fragment)
        {
            if (fragment.HasOptionsMenu && Activity != null)
            {
                Activity.InvalidateOptionsMenu();
            }
        }

        /// <summary>
        /// Moves every fragment here, and their children, to the host's new state.
        /// </summary>
        internal void DispatchState(FragmentState state)
        {
            _state = state;
            var fragments = _fragments.ToList();
            if (state < FragmentState.Resumed)
            {
                fragments.Reverse();
            }
            foreach (var fragment in fragments)
            {
                if (_fragments.Contains(fragment))
                {
                    MoveToState(fragment, state);
                }
            }
        }

        internal void MoveToState(Fragment fragment, FragmentState target)
        {
            var activity = Activity;
            while (fragment._state < target)
            {
                switch (fragment._state)
                {
                    case FragmentState.Initializing:
                        fragment.OnAttach((Android.App.Activity)activity);
                        fragment.OnAttach((Context)activity);
                        fragment.OnCreate(null);
                        fragment._state = FragmentState.Created;
                        break;
                    case FragmentState.Created:
                        var container = Container(fragment._containerId);
                        var view = fragment.OnCreateView(new LayoutInflater(activity), container, null);
                        fragment.SetView(view);
                        if (view != null)
                        {
                            if (container != null)
                            {
                                container.AddView(view);
                            }
                            fragment.OnViewCreated(view, null);
                        }
                        fragment.OnActivityCreated(null);
                        fragment._state = FragmentState.ActivityCreated;
                        if (view != null)
                        {
                            fragment.OnViewStateRestored(null);
                        }
                        break;
                    case FragmentState.ActivityCreated:
                        fragment.OnStart();
                        fragment._state = FragmentState.Started;
                        break;
                    case FragmentState.Started:
                        fragment.OnResume();
                        fragment._state = FragmentState.Resumed;
                        break;
                }
                if (fragment._childManager != null || fragment._state >= FragmentState.ActivityCreated)
                {
                    fragment.ChildFragmentManager.DispatchState(fragment._state);
                }
            }
            while (fragment._state > target)
            {
                if (fragment._childManager != null)
                {
                    fragment._childManager.DispatchState(fragment._state - 1);
                }
                switch (fragment._state)
                {
                    case FragmentState.Resumed:
                        fragment.OnPause();
                        fragment._state = FragmentState.Started;
                        break;
                    case FragmentState.Started:
                        fragment.OnStop();
                        fragment._state = FragmentState.ActivityCreated;
                        break;
                    case FragmentState.ActivityCreated:
                        fragment.OnDestroyView();
                        var view = fragment.View;
                        if (view != null && view.Parent is ViewGroup)
                        {
                            ((ViewGroup)view.Parent).RemoveView(view);
                        }
                        fragment.SetView(null);
                        fragment._state = FragmentState.Created;
                        break;
                    case FragmentState.Created:
                        fragment.OnDestroy();
                        fragment.OnDetach();
                        fragment._state = FragmentState.Initializing;
                        break;
                }
            }
        }

        /// <summary>
        /// The fragments, children included, whose menus count: added, shown, menu visible.
        /// </summary>
        internal IEnumerable<Fragment> MenuFragments()
        {
            foreach (var fragment in _fragments.ToList())
            {
                if (fragment.IsAdded && fragment._menuVisible)
                {
                    if (fragment.HasOptionsMenu)
                    {
                        yield return fragment;
                    }
                    if (fragment._childManager != null)
                    {
                        foreach (var child in fragment._childManager.MenuFragments())
                        {
                            yield return child;
                        }
                    }
                }
            }
        }

        internal void SaveState()
        {
            foreach (var fragment in _fragments.ToList())
            {
                // The bundle is dropped after the call, and lifecycle calls always get a null
                // saved state, unlike the support library, which keeps the saved state and hands
                // it back when fragments are re-created.
                fragment.OnSaveInstanceState(new Bundle());
                if (fragment._childManager != null)
                {
                    fragment._childManager.SaveState();
                }
            }
        }
    }

    /// <summary>
    /// An activity that hosts support fragments.
    /// </summary>
    public class FragmentActivity : Android.App.Activity
    {
        FragmentManager _fragmentManager;

        public FragmentActivity()
        {
        }

        public FragmentManager SupportFragmentManager
        {
            get { return _fragmentManager ?? (_fragmentManager = new FragmentManager(this)); }
        }

        public virtual void SupportInvalidateOptionsMenu()
        {
            InvalidateOptionsMenu();
        }

        internal override void DispatchState(Android.Device.ActivityState state)
        {
            FragmentState target;
            switch (state)
            {
                case Android.Device.ActivityState.Created:
                    target = FragmentState.ActivityCreated;
                    break;
                case Android.Device.ActivityState.Started:
                case Android.Device.ActivityState.Paused:
                    target = FragmentState.Started;
                    break;
                case Android.Device.ActivityState.Resumed:
                    target = FragmentState.Resumed;
                    break;
                case Android.Device.ActivityState.Stopped:
                    SupportFragmentManager.SaveState();
                    target = FragmentState.ActivityCreated;
                    break;
                default:
                    target = FragmentState.Initializing;
                    break;
            }
            SupportFragmentManager.ExecutePendingTransactions();
            SupportFragmentManager.DispatchState(target);
        }

        internal override void DispatchCreateOptionsMenu(IMenu menu)
        {
            foreach (var fragment in SupportFragmentManager.MenuFragments())
            {
                fragment.OnCreateOptionsMenu(menu, MenuInflater);
            }
            foreach (var fragment in SupportFragmentManager.MenuFragments())
            {
                fragment.OnPrepareOptionsMenu(menu);
            }
        }

        internal override bool DispatchOptionsItemSelected(IMenuItem item)
        {
            foreach (var fragment in SupportFragmentManager.MenuFragments())
            {
                if (fragment.OnOptionsItemSelected(item))
                {
                    return true;
                }
            }
            return false;
        }
    }
}

namespace Java.Lang
{
    public class IllegalArgumentException : RuntimeException
    {
        public IllegalArgumentException(string message) : base(message)
        {
        }
    }
}
