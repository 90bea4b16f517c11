/*
 * The CorelDRAW stand-in's program, the host's part and no more: it loads a drawing file, creates
 * the plug-in as CorelDRAW creates a docker's hosted class, gives it a browser, and runs one docker
 * button per command read from standard input, printing what comes back. A failing command prints
 * "error:" and the exception's message code, and the program goes on. The browser stand-in fetches
 * a URL in the background and follows redirects, as a browser would.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using CYVERIA.CorelPlugin;

namespace CorelDrawStandIn
{
    public static class Program
    {
        private const string Commands = "measure, select all|none|N..., preflight box|neon, marks, focus ID, ignore ID, clear, signin, account, send box|neon, update, report, signout, language [es|en], quit";

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: CorelDrawStandIn.exe DRAWING");
                return 2;
            }
            var application = new Application();
            var document = new Document(application);
            DrawingFile.Load(document, args[0]);
            document.Activate();
            var plugin = new PluginController(application) { OpenBrowser = OpenInBrowser };
            Console.WriteLine("CorelDRAW stand-in: " + document.FullFileName + ", " + document.Selection.Count.ToString(CultureInfo.InvariantCulture) + " shapes selected. Commands: " + Commands);
            PreflightResult last = null;
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                if (words[0] == "quit") break;
                Console.WriteLine("> " + line.Trim());
                try
                {
                    last = Run(plugin, application, words, last);
                }
                catch (Exception exception)
                {
                    var flow = exception as AuthFlowException;
                    Console.WriteLine("error: " + exception.Message.Replace(Environment.NewLine, " ") + (flow == null ? string.Empty : " (stage " + flow.Stage + ")"));
                }
            }
            return 0;
        }

        /// <summary>
        /// The browser stand-in: announces the URL, then fetches it on a background thread.
        /// </summary>
        public static void OpenInBrowser(string url)
        {
            Console.WriteLine("browser: " + url);
            // Unlike a browser, the fetched page is read and thrown away: nothing is shown and no
            // script on it runs. The request has no CookieContainer, so cookies set along the
            // redirect chain are not sent on later hops.
            new Thread(() =>
            {
                try
                {
                    var request = (HttpWebRequest)WebRequest.Create(url);
                    request.AllowAutoRedirect = true;
                    using (WebResponse response = request.GetResponse())
                    using (var reader = new StreamReader(response.GetResponseStream()))
                        reader.ReadToEnd();
                }
                catch (Exception exception)
                {
                    Console.Error.WriteLine("browser: " + url + ": " + exception.Message);
                }
            }) { IsBackground = true }.Start();
        }

        private static PreflightResult Run(PluginController plugin, Application application, string[] words, PreflightResult last)
        {
            string argument = words.Length > 1 ? words[1] : string.Empty;
            switch (words[0])
            {
                case "measure":
                    SelectionSnapshot s = plugin.Measure();
                    Console.WriteLine("selection: " + s.Count.ToString(CultureInfo.InvariantCulture) + " shapes, " + N(s.WidthMm) + " x " + N(s.HeightMm) + " mm, document unit " + s.DocumentUnit);
                    Console.WriteLine("types: " + string.Join(", ", s.ShapeTypes) + "; editable text: " + YesNo(s.HasEditableText) + "; hidden objects: " + YesNo(s.HasHiddenObjects));
                    break;
                case "select":
                    Select(application.ActiveDocument, words);
                    Console.WriteLine("selected: " + application.ActiveDocument.Selection.Count.ToString(CultureInfo.InvariantCulture) + " shapes");
                    break;
                case "preflight":
                    last = plugin.RunPreflight(Mode(argument));
                    Console.WriteLine("preflight " + argument + ": " + last.Issues.Count.ToString(CultureInfo.InvariantCulture) + " issues, " + last.PathCount.ToString(CultureInfo.InvariantCulture) + " paths, " + last.EndpointCount.ToString(CultureInfo.InvariantCulture) + " endpoints, length " + N(last.TotalLengthMm) + " mm");
                    foreach (PreflightIssue issue in last.Issues) PrintIssue(issue);
                    break;
                case "marks":
                    PrintMarks(application.ActiveDocument);
                    break;
                case "focus":
                    plugin.FocusIssue(Find(last, argument));
                    View view = application.ActiveWindow.ActiveView;
                    Console.WriteLine("view point (" + N(view.OriginX) + ", " + N(view.OriginY) + "), zoom " + N(view.Zoom));
                    break;
                case "ignore":
                    PreflightIssue ignored = Find(last, argument);
                    plugin.IgnoreIssue(ignored);
                    Console.WriteLine(ignored.Id + (ignored.Ignored ? " ignored" : " can't be ignored"));
                    break;
                case "clear":
                    plugin.ClearMarks();
                    Console.WriteLine("marks cleared");
                    break;
                case "signin":
                    plugin.SignIn();
                    Console.WriteLine("signed in");
                    break;
                case "account":
                    AccountSnapshot account = plugin.GetAccount();
                    Console.WriteLine("account: " + account.Name + " <" + account.Email + ">, tier " + account.Tier + ", state " + account.State + ", plug-in allowed: " + YesNo(account.PluginAllowed) + ", plans " + account.PlansUrl);
                    break;
                case "send":
                    PluginImportStart import = plugin.SendToWebApp(Mode(argument));
                    Console.WriteLine("import: " + import.ImportUrl + " sha256 " + import.Sha256);
                    break;
                case "update":
                    PluginUpdateInfo update = plugin.CheckForUpdate();
                    Console.WriteLine("version " + update.CurrentVersion + ", latest " + update.LatestVersion + (update.UpdateAvailable ? ": update available" : ": up to date"));
                    break;
                case "report":
                    plugin.SendErrorReport();
                    Console.WriteLine("error report sent");
                    break;
                case "signout":
                    plugin.SignOut();
                    Console.WriteLine("signed out");
                    break;
                case "language":
                    if (argument.Length > 0) plugin.Locale = argument;
                    Console.WriteLine("language: " + plugin.Locale);
                    break;
                default:
                    throw new ArgumentException("UNKNOWN_COMMAND");
            }
            return last;
        }

        private static void Select(Document document, string[] words)
        {
            var shapes = document.ActivePage.Layers.Item(1).Shapes;
            document.Selection.Clear();
            if (words.Length > 1 && words[1] == "all") document.Selection.AddRange(shapes);
            else if (words.Length > 1 && words[1] != "none") document.Selection.AddRange(words.Skip(1).Select(word => shapes[int.Parse(word, CultureInfo.InvariantCulture) - 1]));
        }

        private static void PrintIssue(PreflightIssue issue)
        {
            string values = issue.MessageValues.Length == 0 ? string.Empty : " values " + string.Join(", ", issue.MessageValues.Select(value => Convert.ToString(value, CultureInfo.InvariantCulture)));
            string locations = string.Join(" ", issue.Locations.Select(point => "(" + N(point.X) + ", " + N(point.Y) + ")"));
            Console.WriteLine("  " + issue.Id + " " + issue.Severity + " " + issue.Code + values + (issue.CanIgnore ? " [can ignore]" : string.Empty) + (locations.Length == 0 ? string.Empty : " at " + locations));
        }

        private static void PrintMarks(Document document)
        {
            Layer layer = Enumerable.Range(1, document.ActivePage.Layers.Count).Select(document.ActivePage.Layers.Item).FirstOrDefault(candidate => candidate.Name == "CYVERIA - Preflight");
            if (layer == null)
            {
                Console.WriteLine("no marks");
                return;
            }
            Console.WriteLine("layer " + layer.Name + ": " + layer.Shapes.Count.ToString(CultureInfo.InvariantCulture) + " shapes" + (layer.Editable ? string.Empty : ", locked"));
            foreach (Shape shape in layer.Shapes)
            {
                Color colour = shape.Fill.UniformColor;
                string rgb = colour.Red.ToString(CultureInfo.InvariantCulture) + "," + colour.Green.ToString(CultureInfo.InvariantCulture) + "," + colour.Blue.ToString(CultureInfo.InvariantCulture);
                if (shape.Kind == ShapeKind.Ellipse)
                    Console.WriteLine("  " + shape.Name + " circle at (" + N(shape.PositionX + shape.SizeWidth / 2.0) + ", " + N(shape.PositionY - shape.SizeHeight / 2.0) + ") radius " + N(shape.SizeWidth / 2.0) + " colour " + rgb);
                else
                    Console.WriteLine("  label " + shape.Text + " at (" + N(shape.PositionX) + ", " + N(shape.PositionY - shape.SizeHeight) + ") colour " + rgb);
            }
        }

        private static PreflightIssue Find(PreflightResult result, string id)
        {
            PreflightIssue issue = result == null ? null : result.Issues.FirstOrDefault(candidate => candidate.Id == id);
            if (issue == null) throw new ArgumentException("UNKNOWN_ISSUE");
            return issue;
        }

        private static ProjectMode Mode(string name)
        {
            if (name == "box") return ProjectMode.Box;
            if (name == "neon") return ProjectMode.NeonFlex;
            throw new ArgumentException("UNKNOWN_MODE");
        }

        private static string N(double value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static string YesNo(bool value)
        {
            return value ? "yes" : "no";
        }
    }
}
