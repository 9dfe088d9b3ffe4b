// The stand-in device's services: BindService creates the service, calls OnCreate and OnBind and
// hands the binder to the connection on the main looper. A service declared with its own Process
// gets a binder whose messages are marshalled, as between processes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.Content;
using Android.OS;

namespace Android.Device
{
    public sealed partial class Device
    {
        sealed class RunningService
        {
            public Service Service;
            public IBinder Binder;
            public bool Bound;
            public readonly List<IServiceConnection> Connections = new List<IServiceConnection>();
        }

        readonly Dictionary<Type, RunningService> _services = new Dictionary<Type, RunningService>();

        Type ResolveService(Intent intent)
        {
            if (intent.Component != null && intent.Component.Type != null)
            {
                return intent.Component.Type;
            }
            foreach (var package in _packages)
            {
                var type = package.Services.FirstOrDefault(t => intent.Component != null && t.FullName == intent.Component.ClassName);
                if (type != null)
                {
                    return type;
                }
            }
            return null;
        }

        RunningService EnsureService(Type type)
        {
            RunningService running;
            if (!_services.TryGetValue(type, out running))
            {
                var service = (Service)Activator.CreateInstance(type);
                service._package = PackageOf(type);
                running = _services[type] = new RunningService { Service = service };
                Log("service " + type.Name + " created");
                service.OnCreate();
            }
            return running;
        }

        internal bool BindService(Context context, Intent intent, IServiceConnection connection)
        {
            var type = ResolveService(intent);
            if (type == null)
            {
                return false;
            }
            Looper.MainLooper.Post(() =>
            {
                var running = EnsureService(type);
                // OnBind runs once per service type here, while Android calls it once for each
                // distinct binding Intent.
                if (!running.Bound)
                {
                    var binder = running.Service.OnBind(intent);
                    var attribute = type.GetCustomAttribute<ServiceAttribute>();
                    running.Binder = attribute != null && attribute.Process != null ? Messenger.AsRemote(binder) : binder;
                    running.Bound = true;
                }
                running.Connections.Add(connection);
                // The connection is called even when OnBind gave null, unlike Android, which calls
                // OnServiceConnected only for a non-null binder.
                connection.OnServiceConnected(new ComponentName(running.Service.PackageName, type.FullName), running.Binder);
            });
            return true;
        }

        internal void UnbindService(IServiceConnection connection)
        {
            Looper.MainLooper.Post(() =>
            {
                foreach (var pair in _services.ToList())
                {
                    if (pair.Value.Connections.Remove(connection) && pair.Value.Connections.Count == 0)
                    {
                        // OnUnbind gets null here, unlike Android, which passes the Intent the
                        // service was bound with.
                        pair.Value.Service.OnUnbind(null);
                        pair.Value.Service.OnDestroy();
                        _services.Remove(pair.Key);
                        Log("service " + pair.Key.Name + " destroyed");
                    }
                }
            });
        }
    }
}
