/*
 * Creates, checks or deletes one inbound Windows Firewall allow rule for DortaVia.exe through the
 * late-bound HNetCfg COM objects. Ensure and Remove both work out the executable path and pass it
 * to Apply. Apply looks the rule up by a name built from that path, then adds it, validates it or
 * removes it. Every COM property and method call goes through Invoke. Invoke unwraps the
 * reflection wrapper, so callers see the real COM exception and its HResult.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text.RegularExpressions;
using Microsoft.Win32.SafeHandles;
using Microsoft.Win32;

namespace ArkTunFirewallImplementation {
    internal static class SystemStackFirewall {
        /// <summary>
        /// Written into the rule's Description. Remove deletes a rule with this name only when both
        /// this text and the application path match.
        /// </summary>
        const string Owner = "DortaVia TCP forwarding for the Windows TUN system stack";
        const int Tcp = 6;
        const int Inbound = 1;
        const int Allow = 1;
        /// <summary>
        /// Profiles bitmask with every bit set except the sign bit, so the rule covers every
        /// firewall profile.
        /// </summary>
        const int AllProfiles = int.MaxValue;
        const int RuleNotFound = unchecked((int)0x80070002);

        static string Executable {
            get { return Path.Combine(ArkTunNativePaths.CodeDir, "DortaVia.exe"); }
        }

        internal static void Ensure() {
            string executable = Executable;
            // The rule is registered only when the running assembly is the exact file the rule
            // will name. Paths are compared case-insensitively.
            if (!string.Equals(System.Reflection.Assembly.GetExecutingAssembly().Location, executable, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("TUN_FIREWALL_UNEXPECTED_EXECUTABLE");
            ArkTunNativeSecurity.AssertNoReparse(executable);
            Apply(executable, false);
        }

        internal static void Remove() {
            Apply(Executable, true);
        }

        static void Apply(string executable, bool remove) {
            // Example: C:\App\DortaVia.exe gives the name "sing-tun (C:\App\DortaVia.exe)", so
            // each install path has its own rule.
            string name = "sing-tun (" + executable + ")";
            object policy = null, rules = null, rule = null;
            try {
                policy = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2", true));
                rules = Invoke(policy, "Rules", System.Reflection.BindingFlags.GetProperty);
                // Item throws for an unknown name instead of returning null. The not-found HRESULT
                // therefore leaves rule null, and any other failure propagates.
                try { rule = Invoke(rules, "Item", System.Reflection.BindingFlags.InvokeMethod, name); }
                catch (Exception ex) { if (ex.HResult != RuleNotFound) throw; }
                if (remove) {
                    if (rule != null && MatchesExecutable(rule, executable) && object.Equals(Get(rule, "Description"), Owner))
                        Invoke(rules, "Remove", System.Reflection.BindingFlags.InvokeMethod, name);
                    return;
                }
                if (rule != null) {
                    // An existing rule is accepted only if its path, enabled state, direction,
                    // action and protocol all match. Profiles and Description are not compared. A
                    // mismatch raises an error and the rule is not overwritten.
                    if (!MatchesExecutable(rule, executable) || !object.Equals(Get(rule, "Enabled"), true) || !object.Equals(Get(rule, "Direction"), Inbound) || !object.Equals(Get(rule, "Action"), Allow) || !object.Equals(Get(rule, "Protocol"), Tcp))
                        throw new COMException("TUN_FIREWALL_RULE_CONFLICT", unchecked((int)0x8007000D));
                    return;
                }
                rule = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FWRule", true));
                Invoke(rule, "Name", System.Reflection.BindingFlags.SetProperty, name);
                Invoke(rule, "Description", System.Reflection.BindingFlags.SetProperty, Owner);
                Invoke(rule, "ApplicationName", System.Reflection.BindingFlags.SetProperty, executable);
                Invoke(rule, "Protocol", System.Reflection.BindingFlags.SetProperty, Tcp);
                Invoke(rule, "Direction", System.Reflection.BindingFlags.SetProperty, Inbound);
                Invoke(rule, "Action", System.Reflection.BindingFlags.SetProperty, Allow);
                Invoke(rule, "Profiles", System.Reflection.BindingFlags.SetProperty, AllProfiles);
                Invoke(rule, "Enabled", System.Reflection.BindingFlags.SetProperty, true);
                // The new rule joins the collection only after every property has been set on it.
                Invoke(rules, "Add", System.Reflection.BindingFlags.InvokeMethod, rule);
            } finally {
                // Runs on both success and exception. Here rule is either the rule found by the
                // lookup or the newly created one.
                if (rule != null) Marshal.ReleaseComObject(rule);
                if (rules != null) Marshal.ReleaseComObject(rules);
                if (policy != null) Marshal.ReleaseComObject(policy);
            }
        }

        static bool MatchesExecutable(object rule, string executable) {
            return string.Equals(Get(rule, "ApplicationName") as string, executable, StringComparison.OrdinalIgnoreCase);
        }

        static object Get(object rule, string name) {
            return Invoke(rule, name, System.Reflection.BindingFlags.GetProperty);
        }

        static object Invoke(object target, string name, System.Reflection.BindingFlags operation, params object[] args) {
            try { return target.GetType().InvokeMember(name, operation, null, target, args); }
            catch (System.Reflection.TargetInvocationException error) {
                // Rethrows the COM error itself with its original stack trace. The HResult check
                // in Apply depends on this.
                if (error.InnerException != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(error.InnerException).Throw();
                throw;
            }
        }
    }
}
