using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace SwingUnityPort.Tests
{
    /// A play of the game starts as a fresh player process would: the test's body runs again with
    /// the game, the engine, the host and this assembly loaded anew, so no static of an earlier play carries over.
    static class Apart
    {
        static bool _inside;

        /// True once the calling test has run in its own load context; false when called from there.
        public static bool Ran(object test, object[] args = null, [CallerMemberName] string method = null)
        {
            if (_inside) return false;
            var context = new PlayContext(Path.GetDirectoryName(typeof(Apart).Assembly.Location));
            try
            {
                Assembly tests = context.LoadFromAssemblyName(typeof(Apart).Assembly.GetName());
                tests.GetType(typeof(Apart).FullName).GetField(nameof(_inside), BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, true);
                Type type = tests.GetType(test.GetType().FullName);
                type.GetMethod(method).Invoke(Activator.CreateInstance(type, args), null);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
            }
            finally
            {
                context.Unload();
            }
            return true;
        }

        sealed class PlayContext : AssemblyLoadContext
        {
            readonly string _dir;

            public PlayContext(string dir) : base(isCollectible: true) { _dir = dir; }

            // The game, the engine, the host and the test project that plays (each share of the tests is one).
            protected override Assembly Load(AssemblyName name) =>
                name.Name is "SwingUnityPort" or "UnityEngine" or "UnityPlayer" || name.Name == typeof(Apart).Assembly.GetName().Name
                    ? LoadFromAssemblyPath(Path.Combine(_dir, name.Name + ".dll")) : null;
        }
    }
}
