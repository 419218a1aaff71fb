/*
 * Checks the plug-in's diagnostic log. It covers the boot header and attachment notes, enter and
 * exit lines for wrapped methods, exceptions that are logged and then rethrown, exception-only
 * monitors, Unity errors, warnings for bad registrations, and the fallback folder used when the
 * plug-in folder can't be made. The log is one file shared by every test in the process, and the
 * boot lines come from loading the plug-in in PluginTest. So each test counts the log's lines
 * before acting and reads only what was appended afterwards, through LogSince.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using FTK_MultiMax_Rework;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DiagnosticLoggerTests : PluginTest
    {
        /// <summary>
        /// A type the plug-in never patches on its own. Update throws only when asked, so one test
        /// can see both a normal return and a throw through the same monitor.
        /// </summary>
        public class Monitored
        {
            /// <summary>
            /// Without NoInlining the JIT could inline the body into the test's call, and then a
            /// Harmony patch on the method would never run.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Update(bool fail)
            {
                if (fail)
                    throw new InvalidOperationException("monitored failure");
            }
        }

        /// <summary>
        /// Two methods that share a name and differ only in parameter type, so a registration by
        /// exact parameter types can be shown to wrap one overload and leave the other alone.
        /// </summary>
        public class Overloads
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Run(int value)
            {
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Run(string value)
            {
            }
        }

        // The log's text written since the given count of lines.
        private static string LogSince(int lines)
        {
            // Assumes the log only grows, since the start index is the earlier count.
            string[] all = LogLines();
            return string.Join("\n", all, lines, all.Length - lines);
        }

        [Fact]
        public void LogHoldsTheStartAndTheCallsOfAnInstrumentedCombatMethod()
        {
            // The whole log, since the boot header was written when the plug-in loaded, before any
            // test ran.
            string start = string.Join("\n", LogLines());
            Assert.Contains("[BOOT] BUILD=" + DiagnosticLogger.BuildId + "; Assembly=FTK_MultiMax_Rework", start);
            Assert.Contains("; LogPath=" + Path.Combine(Paths.PluginPath, "FTK-MultiMax-Reforged-Selletra-diagnostic.log"), start);
            Assert.Contains("[INFO] This logger records", start);
            // The entry for PlayAttackSequence ends at "(" so that it matches whatever parameter
            // list the log prints.
            foreach (string method in new[] { "CharacterDummy.GetLeftDummy()", "CharacterDummy.GetRightDummy()", "CharacterDummy.PlayAttackSequence(", "DamageCalculator._finishEngageAttack(", "EncounterSession.GetAoeTargets(" })
                Assert.Contains("[INFO] Instrumentation attached: " + method, start);
            foreach (string type in new[] { "uiCharacterCreateRoot", "uiQuickPlayerCreate", "uiStartGame" })
                Assert.Contains("[INFO] Exception-only monitor attached: " + type + ".Update()", start);
            Assert.Contains("[MARK] ", start);

            int lines = LogLines().Length;
            // With an instance set the call returns normally, unlike the next test, where a null
            // instance makes GetLeftDummy throw.
            EncounterSession.Instance = new EncounterSession();
            CharacterDummy hero = Add<CharacterDummy>("Hero");
            hero.m_CharacterOverworld = Add<CharacterOverworld>("Cow");
            hero.GetRightDummy();

            string call = LogSince(lines);
            Assert.Contains("[ENTER] CharacterDummy.GetRightDummy()", call);
            Assert.Contains("[EXIT] CharacterDummy.GetRightDummy()", call);
        }

        [Fact]
        public void ExceptionOfAnInstrumentedMethodIsLoggedAndStillThrown()
        {
            int lines = LogLines().Length;
            EncounterSession.Instance = null;
            EnemyDummy middle = Add<EnemyDummy>("Enemy");

            // The wrapper must rethrow, so the caller still sees the original exception type.
            Assert.Throws<NullReferenceException>(() => middle.GetLeftDummy());

            // The line names CharacterDummy, where the method is declared, even though it was
            // called on an EnemyDummy.
            Assert.Contains("[EXCEPTION] CharacterDummy.GetLeftDummy() threw: System.NullReferenceException", LogSince(lines));
        }

        [Fact]
        public void ExceptionMonitorLogsOnlyThrows()
        {
            DiagnosticLogger.RegisterExceptionMonitor(new Harmony("tests.monitor"), typeof(Monitored), "Update");
            // Counted after registration, so only the output of the two calls below is read.
            int lines = LogLines().Length;

            new Monitored().Update(false);
            Assert.Throws<InvalidOperationException>(() => new Monitored().Update(true));

            string text = LogSince(lines);
            // Nested types print with "+", and parameters print as full type names.
            Assert.Contains("[EXCEPTION] Tests.DiagnosticLoggerTests+Monitored.Update(System.Boolean) threw: System.InvalidOperationException: monitored failure", text);
            // A monitor adds nothing to calls that return, so neither marker may appear.
            Assert.DoesNotContain("[ENTER]", text);
            Assert.DoesNotContain("[EXIT]", text);
        }

        [Fact]
        public void UnityErrorsAreLoggedWithTheirStackTraceAndPlainLogsAreNot()
        {
            int lines = LogLines().Length;

            UnityEngine.Debug.LogError("unity error for the log");
            UnityEngine.Debug.Log("plain unity log for the log");

            string text = LogSince(lines);
            // The message must be followed by a newline and at least one stack frame beginning
            // with "   at ".
            Assert.Contains("[UNITY-ERROR] unity error for the log\n   at ", text);
            Assert.DoesNotContain("plain unity log for the log", text);
        }

        [Fact]
        public void RegisterWarnsOnBadTargetsAndInstrumentsJustTheExactOverload()
        {
            Harmony harmony = new Harmony("tests.register");
            int lines = LogLines().Length;

            // A null Harmony instance is refused with a warning before any lookup.
            DiagnosticLogger.Register(null, typeof(Overloads), "Run");
            // EnemyDummy doesn't declare GetLeftDummy itself, so the name resolves to
            // CharacterDummy's method, and the logger warns and skips it.
            DiagnosticLogger.Register(harmony, typeof(EnemyDummy), "GetLeftDummy");
            // No Run(bool) exists, so the lookup by exact parameter types finds nothing.
            DiagnosticLogger.Register(harmony, typeof(Overloads), "Run", new[] { typeof(bool) });
            DiagnosticLogger.Register(harmony, typeof(Overloads), "Run", new[] { typeof(string) });
            new Overloads().Run(1);
            new Overloads().Run("one");

            string text = LogSince(lines);
            Assert.Contains("[WARN] DIAG PATCH SKIPPED: invalid registration arguments for Tests.DiagnosticLoggerTests+Overloads.Run", text);
            Assert.Contains("[WARN] Skipped diagnostic wrapper for EnemyDummy.GetLeftDummy: resolves to inherited method CharacterDummy.GetLeftDummy()", text);
            Assert.Contains("[WARN] DIAG PATCH NOT FOUND: Tests.DiagnosticLoggerTests+Overloads.Run(System.Boolean)", text);
            // Splitting on a marker gives one more piece than it has occurrences, so 2 means
            // exactly one attachment line.
            Assert.Equal(2, text.Split("Instrumentation attached:").Length);
            Assert.Contains("[INFO] Instrumentation attached: Tests.DiagnosticLoggerTests+Overloads.Run(System.String)", text);
            // Only Run(string) was wrapped, so Run(1) adds no ENTER line.
            Assert.Equal(2, text.Split("[ENTER]").Length);
            Assert.Contains("[ENTER] Tests.DiagnosticLoggerTests+Overloads.Run(System.String)", text);
        }

        [Fact]
        public void UnwritablePluginFolderSendsTheLogToTheAssemblysFolder()
        {
            FieldInfo initialized = typeof(DiagnosticLogger).GetField("_initialized", BindingFlags.NonPublic | BindingFlags.Static);
            FieldInfo logPath = typeof(DiagnosticLogger).GetField("_logPath", BindingFlags.NonPublic | BindingFlags.Static);
            string pluginPath = Paths.PluginPath, originalLog = DiagnosticLogger.LogPath;
            try
            {
                // No folder can be made under a file.
                Paths.PluginPath = Path.Combine(Path.GetTempFileName(), "plugins");
                // Clearing _initialized lets Initialize run its setup again in the same process.
                initialized.SetValue(null, false);

                DiagnosticLogger.Initialize();

                // The fallback is the same log file name, in the folder that holds the plug-in's
                // assembly.
                string expected = Path.Combine(Path.GetDirectoryName(typeof(DiagnosticLogger).Assembly.Location), "FTK-MultiMax-Reforged-Selletra-diagnostic.log");
                Assert.Equal(expected, DiagnosticLogger.LogPath);
                string[] log = LogLines();
                // That folder can keep lines from earlier runs, so the check looks at the end of
                // the file: the new boot line should be second from last, with one line written
                // after it.
                Assert.Contains("[BOOT] BUILD=", log[log.Length - 2]);
            }
            finally
            {
                // Putting back the plug-in path and _logPath makes later tests' LogLines read the
                // original log again.
                Paths.PluginPath = pluginPath;
                logPath.SetValue(null, originalLog);
            }
        }
    }
}
