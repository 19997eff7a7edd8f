/*
 * Reads the main window's XAML from the source tree, collects its two-way bindings on hw, and
 * checks by reflection that each dotted path resolves on DeviceConfigurator and ends in a writable
 * property.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using RALBELIA.HW;

namespace RALBELIA.Tests
{
    /// <summary>
    /// The main window cannot run here; its bindings to hw must name DeviceConfigurator's properties.
    /// </summary>
    public class WindowBindingsTests
    {
        /// <summary>
        /// CallerFilePath fills in this file's compile-time path, so the XAML is found relative to
        /// the source tree, not the build output.
        /// </summary>
        static string MainWindowXaml([CallerFilePath] string here = "") =>
            File.ReadAllText(Path.Combine(Path.GetDirectoryName(here), "..", "..", "src", "RALBELIA", "MainWindow.xaml"));

        [Fact]
        public void MainWindowEditsThePortJournalModeAndUROVDelays()
        {
            var paths = Regex.Matches(MainWindowXaml(), @"\{Binding hw\.([\w.]+), Mode=TwoWay").Select(m => m.Groups[1].Value).ToList();
            // Matches keep file order, so reordering the bindings in the XAML fails this check.
            Assert.Equal(new[] { "ComPortName", "IsJournalLength128", "UROV.Delay1", "UROV.Delay2" }, paths);
            foreach (string path in paths)
            {
                PropertyInfo property = null;
                Type type = typeof(DeviceConfigurator);
                // For "UROV.Delay1", UROV is found on DeviceConfigurator, then Delay1 on UROV's
                // type; only the last property must be writable.
                foreach (string name in path.Split('.'))
                {
                    property = type.GetProperty(name);
                    Assert.NotNull(property);
                    type = property.PropertyType;
                }
                Assert.True(property.CanWrite, path);
            }
        }
    }
}
