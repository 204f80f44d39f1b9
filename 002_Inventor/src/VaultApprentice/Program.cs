using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Inventor;

namespace VaultApprentice
{
    /// <summary>
    /// Out-of-process metadata reader for Autodesk Inventor files, built on the
    /// Inventor Apprentice Server.
    ///
    /// Invoked as:
    ///     VaultApprentice <path> [--recursive]
    ///
    /// Output (UTF-8 to stdout):
    ///     TITLE=...
    ///     SUBJECT=...
    ///     AUTHOR=...
    ///     PARTNUMBER=...
    ///     DESCRIPTION=...
    ///     MATERIAL=...
    ///     REF=<absolute path of a referenced document>      (repeated)
    ///
    /// Exit code: 0 on success, 1 on failure (message on stderr), 2 when no path is given.
    /// </summary>
    internal static class Program
    {
        // Inventor PropertySet names as stored (not the display titles).
        private const string SUMMARY = "{F29F85E0-4FF9-1068-AB91-08002B27B3D9}"; // Summary Information
        /// <summary>
        /// Property sets are looked up by these internal GUID names, so the lookup does not depend
        /// on localized display titles.
        /// </summary>
        private const string DESIGN = "{32853F0F-3444-11D1-9E93-0060B03C1CA6}";  // Design Tracking Properties

        /// <summary>
        /// Apprentice is a COM server, so the main thread must run in a single-threaded apartment
        /// before it is created.
        /// </summary>
        [STAThread]
        private static int Main(string[] args)
        {
            try
            {
                Console.OutputEncoding = Encoding.UTF8;
            }
            catch
            {
                // Some host configurations (e.g. no console attached) throw here;
                // non-ASCII titles will just be mangled, nothing else breaks.
            }

            // A missing or blank path exits with code 2 and writes nothing to stdout or stderr.
            if (args.Length < 1 || string.IsNullOrWhiteSpace(args[0]))
            {
                return 2;
            }

            string path = args[0];
            // The flag is matched anywhere in args, but the path must always be the first
            // argument.
            bool recursive = Array.IndexOf(args, "--recursive") >= 0;

            ApprenticeServerComponent app = null;
            try
            {
                // The class is created by CLSID at run time, so the build does not need a
                // registered type library.
                Type t = Marshal.GetTypeFromCLSID(new Guid(
                    "C343ED84-A129-11D3-B799-0060B0F159EF"  // ApprenticeServerComponent
                ));
                app = (ApprenticeServerComponent)Activator.CreateInstance(t);

                ApprenticeServerDocument doc = app.Open(path);
                StringBuilder sb = new StringBuilder();

                AppendProps(doc, sb);

                var refs = new List<string>();
                // The root path is seeded so a reference back to it is not reported. Matching
                // ignores case because Windows paths do, so "A.ipt" and "a.ipt" count once.
                var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { path };
                Collect(app, doc, refs, seen, recursive, 0);

                foreach (string r in refs)
                {
                    sb.Append("REF=").Append(Clean(r)).Append('\n');
                }

                Console.Out.Write(sb.ToString());
                return 0;
            }
            catch (Exception ex)
            {
                // Only the message goes to stderr, and stdout stays empty on failure because the
                // output is buffered in sb until the end.
                Console.Error.Write(ex.Message);
                return 1;
            }
            finally
            {
                // Close runs even after a failure, and any error it throws is swallowed so the
                // exit code set above stands.
                try { if (app != null) app.Close(); } catch { }
            }
        }

        /// <summary>
        /// Reads the summary and design tracking property sets and appends KEY=VALUE
        /// lines. Separate from Inventor's own ReferencedFileDescriptors path
        /// below, which is a different mechanism (document-to-document links).
        /// </summary>
        private static void AppendProps(ApprenticeServerDocument doc, StringBuilder sb)
        {
            try
            {
                PropertySet summary = doc.PropertySets[SUMMARY];

                // Every value goes through Clean so a multi-line description cannot break the
                // one-line-per-key format.
                sb.Append("TITLE=").Append(Clean(Str(summary, "Title"))).Append('\n');
                sb.Append("SUBJECT=").Append(Clean(Str(summary, "Subject"))).Append('\n');
                sb.Append("AUTHOR=").Append(Clean(Str(summary, "Author"))).Append('\n');
            }
            catch
            {
                // A document can lack the summary set: its fields are omitted, and the design
                // tracking set below is still read.
            }
            try
            {
                PropertySet design = doc.PropertySets[DESIGN];
                sb.Append("PARTNUMBER=").Append(Clean(Str(design, "Part Number"))).Append('\n');
                sb.Append("DESCRIPTION=").Append(Clean(Str(design, "Description"))).Append('\n');
                sb.Append("MATERIAL=").Append(Clean(Str(design, "Material"))).Append('\n');
            }
            catch
            {
                // A document can lack this property set too. Not a failure --
                // just emit nothing for those fields rather than failing the
                // whole extraction.
            }
        }

        private static void Collect(
            ApprenticeServerComponent app,
            ApprenticeServerDocument doc,
            List<string> refs,
            HashSet<string> seen,
            bool recursive,
            int depth)
        {
            // Depth 0 is the opened file, so up to 65 levels are walked. The seen set already
            // stops cycles, and this only bounds very deep chains.
            if (depth > 64) return; // guard against pathological reference depth

            foreach (object fd in doc.ReferencedFileDescriptors)
            {
                string refPath;
                try
                {
                    refPath = (string)((dynamic)fd).FullFileName;
                }
                catch
                {
                    continue;
                }
                if (string.IsNullOrEmpty(refPath)) continue;
                // A path already listed is neither reported again nor reopened, so shared
                // subassemblies are walked only once.
                if (!seen.Add(refPath)) continue;

                refs.Add(refPath);

                if (!recursive) continue;
                string e = Path.GetExtension(refPath);
                // Only assemblies, presentations and drawings are opened, since other file types
                // are treated as leaves of the reference tree.
                if (!(e.Equals(".iam", StringComparison.OrdinalIgnoreCase) ||
                      e.Equals(".ipn", StringComparison.OrdinalIgnoreCase) ||
                      e.Equals(".idw", StringComparison.OrdinalIgnoreCase) ||
                      e.Equals(".dwg", StringComparison.OrdinalIgnoreCase))) continue;

                try
                {
                    ApprenticeServerDocument child = app.Open(refPath);
                    Collect(app, child, refs, seen, true, depth + 1);
                }
                catch
                {
                    // An unresolved/unreadable reference is still reported,
                    // not treated as a hard error for the parent's own metadata.
                }
            }
        }

        private static string Str(PropertySet set, string name)
        {
            try
            {
                dynamic v = set[name].Value;
                // A null property value becomes an empty string, so the key line is still written.
                return v?.ToString() ?? string.Empty;
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string Clean(string s)
        {
            return (s ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}
