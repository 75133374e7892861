using System;
using System.Reflection;
using Xunit;

namespace Tests
{
    // TSS.exe loads under Mono; its classes that touch no WPF type are reached by reflection (they are internal).
    // ProgramArgs reads the process's own command line, and UserMessage needs PluginLib.Plugin (a WPF type
    // field), so neither runs here.
    public class TssTests
    {
        private static readonly Assembly s_asmTss = Assembly.Load("TSS");

        [Fact]
        public void SecondInstanceIsRefusedAndInitEndsOnce()
        {
            Type tApp = s_asmTss.GetType("Utility.SingletonApp");
            Type tScope = tApp.GetNestedType("AppScope");
            Type tOptions = tApp.GetNestedType("AppOptions");
            MethodInfo miRun = tApp.GetMethod("Run", new Type[] { tScope, tOptions, typeof(string) });
            object[] args = { Enum.ToObject(tScope, 1), Enum.ToObject(tOptions, 0), "TssTests " + Guid.NewGuid() };

            Assert.True((bool)miRun.Invoke(null, args));
            Assert.False((bool)miRun.Invoke(null, args));
            tApp.GetMethod("Exit").Invoke(null, null);

            // The hidden instance ends its init each time its window is shown again.
            Type tInit = s_asmTss.GetType("TSS.InitMutex");
            object init = Activator.CreateInstance(tInit, "TssTests.Init " + Guid.NewGuid());
            tInit.GetMethod("InitBegin").Invoke(init, null);
            tInit.GetMethod("InitEnd").Invoke(init, null);
            tInit.GetMethod("InitEnd").Invoke(init, null);
        }
    }
}
