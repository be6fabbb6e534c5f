using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using BSPEngine;
using LanlaLix;
using LanlaLix.Logic;
using ObraVik.Backend;

namespace ObraVik.Backend.Subsystems.Debugging
{
    /// <summary>
    /// The embedded debug subsystem of a project or session: its settings, the debug methods its BSP offers, and
    /// the profiler of a profiled session.
    /// </summary>
    public class EmbeddedDebugSubsystem : DebugSubsystem
    {
        /// <summary>The toolchain that a step of the subsystem (programming the target, debugging it) needs is not installed</summary>
        public class MissingToolchainsException : Exception
        {
            public MissingToolchainsException(string message)
                : base(message)
            {
            }
        }

        public readonly EmbeddedDebugSubsystemSettings Settings;
        readonly LoadedBSP.LoadedDebugMethod[] _DebugMethods;

        /// <summary>The profiler that collects the session's samples; null when the session is not profiled</summary>
        public ProfilerSession Profiler;

        public EmbeddedDebugSubsystem(EmbeddedDebugSubsystemSettings settings, IEnumerable<LoadedBSP.LoadedDebugMethod> debugMethods)
            : base(settings)
        {
            Settings = settings;
            _DebugMethods = debugMethods?.ToArray() ?? new LoadedBSP.LoadedDebugMethod[0];
        }

        public ProfilerSession GetProfiler()
        {
            return Profiler;
        }

        /// <summary>
        /// The debug method that the project's embedded debug settings choose (DebugMethodID); null when the BSP
        /// offers no such method.
        /// </summary>
        public object CreateCurrentWDEngine(ObraVikProjectSettings2 projectSettings, object context, bool throwIfMissing)
        {
            string id = (projectSettings?.Debug as EmbeddedDebugSubsystemSettings ?? Settings)?.DebugMethodID;
            var method = _DebugMethods.FirstOrDefault(m => m.Method?.ID == id);
            if (method == null && throwIfMissing && id != null)
                throw new Exception("The BSP of the project has no debug method " + id);
            return method;
        }

        /// <summary>
        /// Programs the device with the project's debug method. The device and the debug method's gdb server that
        /// reaches it are not part of this tree, so an installed method is not run on this machine.
        /// </summary>
        public override void StartWithoutDebugging(ContextInfo context, DebugLogContext log)
        {
            if (CreateCurrentWDEngine(context.ProjectSettings, context, false) == null)
                throw new MissingToolchainsException("The debug method of the project is not installed. Please install the package that provides it.");
            throw new NotSupportedException("Programming the device needs the gdb server of its debug method, which does not run on this machine");
        }

        /// <summary>
        /// The RTOS profiles: XML files (EmbeddedRTOSProfile) in the RTOSProfiles folder beside the program, each
        /// with its folder as BaseDirectory.
        /// </summary>
        public static List<EmbeddedRTOSProfile> LoadRTOSProfiles()
        {
            var result = new List<EmbeddedRTOSProfile>();
            string dir = ResourceUtils.GetPluginFile("RTOSProfiles");
            if (!Directory.Exists(dir))
                return result;
            var serializer = new XmlSerializer(typeof(EmbeddedRTOSProfile));
            foreach (var file in Directory.GetFiles(dir, "*.xml"))
                using (var stream = File.OpenRead(file))
                {
                    var profile = (EmbeddedRTOSProfile)serializer.Deserialize(stream);
                    profile.BaseDirectory = dir;
                    result.Add(profile);
                }
            return result;
        }

        /// <summary>
        /// The RTOS that a program uses: the profile, for the program's machine, all of whose required symbols the
        /// program refers to; of several, the one with the highest AutoDetectPriority. Null when none matches.
        /// </summary>
        public static EmbeddedRTOSProfile DetectRTOS<TSymbol>(ILookup<string, TSymbol> symbols, ElfFileBase.TargetSettings target)
        {
            return LoadRTOSProfiles()
                .Where(p => p.SupportedMachineIDs == null || p.SupportedMachineIDs.Length == 0 || p.SupportedMachineIDs.Contains(target.MachineID))
                .Where(p => (p.RequiredSymbols ?? new ELFSymbolReference[0]).All(s => symbols.Contains(s.SymbolName)))
                .OrderByDescending(p => p.AutoDetectPriority)
                .FirstOrDefault();
        }
    }
}
