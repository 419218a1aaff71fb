/*
 * Writes a timestamped, append-only diagnostic log for a BepInEx plugin and uses Harmony patches
 * to record when chosen game methods are entered, exited or throw. Initialize must run first: it
 * picks a writable log file and hooks Unity error logs and AppDomain unhandled exceptions.
 * Register and RegisterExceptionMonitor find the methods declared on a type and attach
 * BeforeOriginal/AfterOriginal, or RecordExceptionOnly alone, as prefix and finalizer. All output
 * goes through Write, which appends one line at a time under a shared lock and switches to the
 * temp folder if the chosen file stops working.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace FTK_MultiMax_Rework
{
    public static class DiagnosticLogger
    {
        public const string BuildId = "FTK-MultiMax-Reforged-Selletra-2026-10-14";

        /// <summary>
        /// Serializes every append, because Unity's threaded log callback may call Write from a
        /// thread other than the game's main thread.
        /// </summary>
        private static readonly object FileLock = new object();
        /// <summary>
        /// Stays null until Initialize runs, and Write then uses the temp file. Write can also
        /// replace it with the temp path after a failed append.
        /// </summary>
        private static string _logPath;
        private static bool _initialized;

        public static string LogPath { get { return _logPath; } }

        public static void Initialize()
        {
            // The flag is set before any other work, so a repeated call cannot subscribe the log
            // and exception handlers a second time and duplicate every entry.
            if (_initialized) return;
            _initialized = true;

            try
            {
                if (!string.IsNullOrEmpty(Paths.PluginPath))
                {
                    _logPath = Path.Combine(Paths.PluginPath, "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
                    Directory.CreateDirectory(Paths.PluginPath);
                    // Opening and closing an empty stream in Append mode checks that the file can
                    // be created and written. A failure lands in the catch, which clears the path
                    // so the next candidate is tried.
                    using (new FileStream(_logPath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
                }
            }
            catch { _logPath = null; }

            if (string.IsNullOrEmpty(_logPath))
            {
                try
                {
                    // If the assembly's location yields no directory, this candidate is skipped
                    // and the BepInEx folder under the game base is tried next.
                    string asmDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
                    if (!string.IsNullOrEmpty(asmDir))
                    {
                        string path = Path.Combine(asmDir, "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
                        using (new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
                        // The path is assigned only after the probe succeeds, so a failed
                        // candidate leaves the field empty for the next check.
                        _logPath = path;
                    }
                }
                catch { _logPath = null; }
            }

            if (string.IsNullOrEmpty(_logPath))
            {
                try
                {
                    // Two-argument Combine calls are nested to build
                    // BaseDirectory\BepInEx\plugins.
                    string dir = Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "BepInEx"), "plugins");
                    Directory.CreateDirectory(dir);
                    string path = Path.Combine(dir, "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
                    using (new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { }
                    _logPath = path;
                }
                catch { _logPath = null; }
            }

            if (string.IsNullOrEmpty(_logPath))
            {
                // This last resort is not probed. Write still catches any failure to append here.
                _logPath = Path.Combine(Path.GetTempPath(), "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
            }

            // This event can fire on any thread, which is why Write takes FileLock.
            try { Application.logMessageReceivedThreaded += OnUnityLog; } catch { }
            try { AppDomain.CurrentDomain.UnhandledException += OnUnhandledException; } catch { }

            string location = "<unknown>";
            string fullName = "<unknown>";
            string mvid = "<unknown>";
            try
            {
                Assembly a = Assembly.GetExecutingAssembly();
                location = a.Location;
                fullName = a.FullName;
                // The module version id in "D" format (hyphenated GUID) tells apart builds that
                // share the same assembly version.
                mvid = a.ManifestModule.ModuleVersionId.ToString("D");
            }
            catch { }

            // The BOOT line records which build wrote the log and every path that was chosen, so a
            // log file can be matched to its binary.
            Write("BOOT", "BUILD=" + BuildId + "; Assembly=" + fullName + "; MVID=" + mvid + "; AssemblyLocation=" + location + "; LogPath=" + _logPath + "; GameBase=" + AppDomain.CurrentDomain.BaseDirectory + "; BepInExPluginPath=" + SafePluginPath());
            Write("INFO", "This logger records managed exceptions and the last instrumented game method. For native/Mono fail-fast crashes, also inspect the Windows dump.");
        }

        private static string SafePluginPath()
        {
            // Any exception from reading the plugin path is reported by its type name instead of
            // breaking the BOOT line.
            try { return Paths.PluginPath ?? "<null>"; }
            catch (Exception ex) { return "<unavailable: " + ex.GetType().Name + ">"; }
        }


        public static void Register(Harmony harmony, Type targetType, string methodName)
        {
            Register(harmony, targetType, methodName, null);
        }

        /// <summary>
        /// With parameterTypes, exactly one overload is patched. With null, every overload declared
        /// on the type itself is patched.
        /// </summary>
        public static void Register(Harmony harmony, Type targetType, string methodName, Type[] parameterTypes)
        {
            // Bad arguments are logged as a warning rather than thrown, so plugin startup
            // continues.
            if (harmony == null || targetType == null || string.IsNullOrEmpty(methodName))
            {
                Write("WARN", "DIAG PATCH SKIPPED: invalid registration arguments for " + (targetType == null ? "<null type>" : targetType.FullName) + "." + methodName);
                return;
            }

            if (parameterTypes != null)
            {
                MethodInfo method = null;
                try { method = AccessTools.Method(targetType, methodName, parameterTypes); }
                catch (Exception ex) { Write("ERROR", "Could not resolve exact diagnostic target " + targetType.FullName + "." + methodName + Signature(parameterTypes) + ": " + ex); return; }
                if (method == null) { Write("WARN", "DIAG PATCH NOT FOUND: " + targetType.FullName + "." + methodName + Signature(parameterTypes)); return; }
                InstrumentMethod(harmony, method);
                return;
            }

            // Only methods declared directly on targetType count here. Inherited methods are
            // excluded.
            MethodInfo[] methods = GetDeclaredMethods(targetType, methodName);
            if (methods.Length == 0)
            {
                MethodInfo inherited = null;
                try { inherited = AccessTools.Method(targetType, methodName); } catch { }
                // Patching a method from a base class would instrument every caller of that base
                // method across all subclasses, so it needs an explicit signature instead.
                if (inherited != null && inherited.DeclaringType != targetType)
                {
                    Write("WARN", "Skipped diagnostic wrapper for " + targetType.FullName + "." + methodName + ": resolves to inherited method " + MethodName(inherited) + ". Supply an exact parameter signature only if this inherited method should be monitored.");
                    return;
                }
                Write("WARN", "DIAG PATCH NOT FOUND: declared method " + targetType.FullName + "." + methodName);
                return;
            }
            // Each overload is instrumented on its own. InstrumentMethod catches its own failures,
            // so one bad overload does not stop the rest.
            for (int i = 0; i < methods.Length; i++) InstrumentMethod(harmony, methods[i]);
        }

        private static void InstrumentMethod(Harmony harmony, MethodInfo original)
        {
            try
            {
                // Harmony finds the patch methods by these name strings, so renaming
                // BeforeOriginal or AfterOriginal only shows up as an ERROR line at patch time.
                HarmonyMethod prefix = new HarmonyMethod(typeof(DiagnosticLogger), "BeforeOriginal");
                HarmonyMethod finalizer = new HarmonyMethod(typeof(DiagnosticLogger), "AfterOriginal");
                // In Harmony, 800 is Priority.First and 0 is Priority.Last. The ENTER line is
                // written before other prefixes run, and the finalizer runs after the other
                // finalizers.
                try { prefix.priority = 800; } catch { }
                try { finalizer.priority = 0; } catch { }
                PatchProcessor processor = harmony.CreateProcessor(original);
                processor.AddPrefix(prefix);
                processor.AddFinalizer(finalizer);
                processor.Patch();
                Write("INFO", "Instrumentation attached: " + MethodName(original));
            }
            catch (Exception ex) { Write("ERROR", "Could not instrument " + MethodName(original) + ": " + ex); }
        }

        private static string Signature(Type[] parameterTypes)
        {
            StringBuilder sb = new StringBuilder("(");
            if (parameterTypes != null)
            {
                // For example, {typeof(int), typeof(string)} gives "(System.Int32,
                // System.String)". Types whose FullName is null, such as generic parameters, fall
                // back to Name.
                for (int i = 0; i < parameterTypes.Length; i++) { if (i > 0) sb.Append(", "); sb.Append(parameterTypes[i] != null ? parameterTypes[i].FullName ?? parameterTypes[i].Name : "<null>"); }
            }
            sb.Append(")");
            return sb.ToString();
        }



        /// <summary>
        /// Attaches only a finalizer, so the method gets no ENTER/EXIT lines, just one entry when
        /// it throws.
        /// </summary>
        public static void RegisterExceptionMonitor(Harmony harmony, Type targetType, string methodName)
        {
            MethodInfo[] methods = GetDeclaredMethods(targetType, methodName);
            if (methods.Length == 0)
            {
                MethodInfo inherited = null;
                try { inherited = AccessTools.Method(targetType, methodName); } catch { }
                if (inherited != null && inherited.DeclaringType != targetType) { Write("WARN", "Skipped exception monitor for " + targetType.FullName + "." + methodName + ": name resolves to inherited method " + MethodName(inherited) + "."); return; }
                Write("WARN", "DIAG EXCEPTION MONITOR NOT FOUND: declared method " + targetType.FullName + "." + methodName);
                return;
            }
            for (int i = 0; i < methods.Length; i++)
            {
                MethodInfo original = methods[i];
                try
                {
                    HarmonyMethod finalizer = new HarmonyMethod(typeof(DiagnosticLogger), "RecordExceptionOnly");
                    try { finalizer.priority = 0; } catch { }
                    PatchProcessor processor = harmony.CreateProcessor(original);
                    processor.AddFinalizer(finalizer);
                    processor.Patch();
                    Write("INFO", "Exception-only monitor attached: " + MethodName(original));
                }
                catch (Exception ex) { Write("ERROR", "Could not monitor exceptions for " + MethodName(original) + ": " + ex); }
            }
        }

        private static MethodInfo[] GetDeclaredMethods(Type targetType, string methodName)
        {
            if (targetType == null || string.IsNullOrEmpty(methodName)) return new MethodInfo[0];
            // The search covers public and non-public, static and instance methods, but not
            // inherited ones. Names must match exactly and case-sensitively.
            MethodInfo[] all = targetType.GetMethods(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly);
            ArrayList found = new ArrayList();
            for (int i = 0; i < all.Length; i++) if (string.Equals(all[i].Name, methodName, StringComparison.Ordinal)) found.Add(all[i]);
            MethodInfo[] result = new MethodInfo[found.Count];
            found.CopyTo(result);
            return result;
        }

        /// <summary>
        /// Harmony fills __exception and __originalMethod by parameter name. Returning the same
        /// exception keeps the original throw unchanged, and a null result means nothing was
        /// thrown.
        /// </summary>
        public static Exception RecordExceptionOnly(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null) Write("EXCEPTION", MethodName(__originalMethod) + " threw: " + __exception);
            return __exception;
        }

        public static void BeforeOriginal(MethodBase __originalMethod)
        {
            // An ENTER line without a matching EXIT or EXCEPTION line marks the method that was
            // running when the process died.
            Write("ENTER", MethodName(__originalMethod));
        }

        /// <summary>
        /// As a finalizer this runs on both normal return and throw, so every ENTER is paired
        /// unless the process ends inside the method.
        /// </summary>
        public static Exception AfterOriginal(Exception __exception, MethodBase __originalMethod)
        {
            if (__exception != null) Write("EXCEPTION", MethodName(__originalMethod) + " threw: " + __exception);
            else Write("EXIT", MethodName(__originalMethod));
            return __exception;
        }

        public static void Mark(string message)
        {
            Write("MARK", message);
        }

        private static string MethodName(MethodBase method)
        {
            if (method == null) return "<unknown method>";
            StringBuilder sb = new StringBuilder();
            // For example, Foo(int) on type N.C is written as "N.C.Foo(System.Int32)".
            sb.Append(method.DeclaringType == null ? "<unknown type>" : method.DeclaringType.FullName);
            sb.Append(".").Append(method.Name).Append("(");
            ParameterInfo[] pars = method.GetParameters();
            for (int i = 0; i < pars.Length; i++)
            {
                if (i > 0) sb.Append(", ");
                Type t = pars[i].ParameterType;
                sb.Append(t != null ? t.FullName ?? t.Name : "?");
            }
            sb.Append(")");
            return sb.ToString();
        }

        private static void OnUnityLog(string condition, string stackTrace, LogType type)
        {
            // Plain logs and warnings are ignored; only Error, Assert and Exception messages are
            // recorded.
            if (type != LogType.Exception && type != LogType.Error && type != LogType.Assert) return;
            string text = (condition ?? "<empty Unity log message>");
            if (!string.IsNullOrEmpty(stackTrace)) text += Environment.NewLine + stackTrace;
            // For example, LogType.Exception becomes the level "UNITY-EXCEPTION".
            Write("UNITY-" + type.ToString().ToUpperInvariant(), text);
        }

        private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs args)
        {
            // When IsTerminating is true the runtime is ending, so this synchronous, flushed write
            // may be the last record in the file.
            string text = "IsTerminating=" + args.IsTerminating.ToString() + Environment.NewLine;
            text += args.ExceptionObject == null ? "ExceptionObject=<null>" : args.ExceptionObject.ToString();
            Write("APPDOMAIN-UNHANDLED", text);
        }

        private static void Write(string level, string message)
        {
            string safeMessage = message ?? "<null>";
            string line;
            // If formatting fails, the line is dropped rather than thrown to the caller.
            try { line = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff") + " [" + level + "] " + safeMessage + Environment.NewLine; }
            catch { return; }

            try
            {
                lock (FileLock)
                {
                    string path = _logPath;
                    // This covers calls made before Initialize.
                    if (string.IsNullOrEmpty(path)) path = Path.Combine(Path.GetTempPath(), "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
                    try { AppendLine(path, line); }
                    catch
                    {
                        string temp = Path.Combine(Path.GetTempPath(), "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
                        // The switch to temp happens only if the failed path was not already temp.
                        // _logPath is updated so later writes go straight there. A failure here is
                        // swallowed by the outer catch, so logging never throws into game code.
                        if (!string.Equals(path, temp, StringComparison.OrdinalIgnoreCase)) { AppendLine(temp, line); _logPath = temp; }
                    }
                }
            }
            catch { }
        }

        private static void AppendLine(string path, string line)
        {
            // The file is reopened for each line with ReadWrite sharing, so other programs can
            // read it while the game runs, and each line is written out before the method returns.
            using (FileStream fs = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
                // UTF-8 without a byte order mark, so repeated appends do not insert BOM bytes in
                // the middle of the file.
                byte[] data = new UTF8Encoding(false).GetBytes(line);
                fs.Write(data, 0, data.Length);
                fs.Flush();
            }
        }
    }
}
