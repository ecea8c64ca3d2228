/*
 * Hosts an IronPython engine with one shared scope, runs user scripts in that scope against the
 * PowerPoint presentation and application objects, and reports their text output or error.
 * Initialize must run first: it creates the engine and scope and binds the PowerPoint objects, the
 * helper delegates and the JSON and random wrappers, then installs the import and open hooks and
 * injects the layout, shape, animation, formatting, color and alias constants. Execute screens the
 * code by substring, clears the buffers, routes the engine's stdout and stderr to memory streams,
 * and runs the code. It then merges the print-delegate text with the stream text into an
 * ExecutionResult. The scope persists, so names a script defines stay visible to later scripts.
 */
using System;
using System.IO;
using System.Text;
using IronPython.Hosting;
using Microsoft.Scripting.Hosting;
using Microsoft.Office.Interop.PowerPoint;

namespace CodedSlide
{
    /// <summary>
    /// Executes IronPython scripts with PowerPoint COM object access
    /// </summary>
    public class PythonExecutor
    {
        /// <summary>
        /// Set by Initialize and reset to null if Initialize fails; Execute on a null engine ends
        /// in its general catch and returns a failed result.
        /// </summary>
        private ScriptEngine engine;
        /// <summary>
        /// The one scope that the helpers, the injected constants and every executed script share;
        /// UpdatePresentation rebinds names in it.
        /// </summary>
        private ScriptScope scope;
        /// <summary>
        /// The engine's stdout and stderr are pointed at these streams on each Execute, and both
        /// are emptied before each run.
        /// </summary>
        private MemoryStream outputStream;
        private MemoryStream errorStream;
        /// <summary>
        /// Filled only by the custom print delegate; Execute places this text ahead of whatever the
        /// engine wrote to stdout.
        /// </summary>
        private StringBuilder outputText;
        private StringBuilder errorText;

        /// <summary>
        /// Initializes the Python engine and sets up the scope with global variables
        /// </summary>
        public void Initialize(Presentation presentation)
        {
            // Any failure below nulls the engine and rethrows with the original exception attached
            // as the inner exception.
            try
            {
                // Create Python engine
                engine = Python.CreateEngine();
                
                // ENABLE TLS 1.2 FOR PYTHON HTTP REQUESTS
                System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
                
                // Create scope
                scope = engine.CreateScope();

                // Set PowerPoint global variables
                if (presentation != null)
                {
                    // With no presentation the name stays unbound, and add_slide then reports that
                    // no presentation is available.
                    scope.SetVariable("presentation", presentation);
                }
                scope.SetVariable("app", Globals.ThisAddIn.Application);
                
                // EXPOSE .NET HELPERS AS IMPORTABLE MODULES
                scope.SetVariable("_json_shim", new JsonWrapper());
                // The shims must be in the scope before BlockDangerousImports runs, because it
                // copies them from here into the hook scope.
                scope.SetVariable("_random_shim", new RandomWrapper());

                // Set up custom streams for output
                outputStream = new MemoryStream();
                errorStream = new MemoryStream();
                outputText = new StringBuilder();
                errorText = new StringBuilder();
                
                // Add helper functions
                AddHelperFunctions();
                
                // Block dangerous imports
                BlockDangerousImports();
                
                // Pre-import math module
                engine.Execute("import math", scope);
                
                // Pre-import shims
                // Expose the .NET objects directly as 'json' and 'random' in the scope
                scope.SetVariable("json", scope.GetVariable("_json_shim"));
                // Scripts can use json and random without importing them, and the import hook
                // hands back these same wrapper objects when they do import them.
                scope.SetVariable("random", scope.GetVariable("_random_shim"));

            }
            catch (Exception ex)
            {
                // An engine that is not fully set up, its sandbox above all, runs no script
                engine = null;
                // The engine is already null at this point, so the caller gets both this message
                // and the inner cause.
                throw new Exception("Failed to initialize Python engine: " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Updates the presentation reference in the scope
        /// </summary>
        public void UpdatePresentation(Presentation presentation)
        {
            // If Initialize never ran, the scope is null and nothing happens; a null presentation
            // leaves the previous binding in place. app is rebound together with the presentation.
            if (scope != null && presentation != null)
            {
                scope.SetVariable("presentation", presentation);
                scope.SetVariable("app", Globals.ThisAddIn.Application);
            }
        }
        
        /// <summary>
        /// Blocks dangerous Python imports that could compromise system security
        /// </summary>
        private void BlockDangerousImports()
        {
            // Create a custom import hook to block dangerous modules
            string blockingCode = @"import sys

_original_import = __import__

_allowed_modules = {'math', 're', 'random', 'datetime', 'time', 'json', 'itertools', 'collections', 'string', 'copy', 'clr', 'urllib2'}

_blocked_modules = {'sys', 'subprocess', 'shutil', 'glob', 'tempfile', 'io', 'pickle', 'shelve', 'socket', 'http', 'ftplib', 'smtplib', 'telnetlib', 'webbrowser', 'ctypes', 'importlib', 'pkgutil', 'zipimport', '__builtin__', '__main__', 'builtins'}

def _restricted_import(name, *args, **kwargs):
    if name == 'json':
        return _json_shim
    if name == 'random':
        return _random_shim
    
    # ALLOW 'os' BUT SANITIZE IT (READ-ONLY)
    if name == 'os':
        m = _original_import(name, *args, **kwargs)
        # Remove destructive methods
        destructive = ['remove', 'unlink', 'rmdir', 'removedirs', 'rename', 'renames', 'mkdir', 'mkdirs', 'chmod', 'chown', 'link', 'symlink', 'system', 'popen', 'popen2', 'popen3', 'popen4', 'spawnl', 'spawnle', 'spawnv', 'spawnve', 'execv', 'execve', 'open', 'write', 'fdopen', 'makedirs', 'replace', 'truncate', 'ftruncate', 'startfile', 'execl', 'execle', 'execlp', 'execlpe', 'execvp', 'execvpe', 'spawnlp', 'spawnlpe', 'spawnvp', 'spawnvpe', 'posix_spawn', 'posix_spawnp', 'fork', 'forkpty']
        for bad in destructive:
            try: delattr(m, bad)
            except: pass
        return m

    module_base = name.split('.')[0]
    if module_base in _blocked_modules:
        raise ImportError('Import of module ""' + name + '"" is not allowed for security reasons')
    if module_base not in _allowed_modules:
        raise ImportError('Import of module ""' + name + '"" is not allowed. Only safe modules are permitted.')
    return _original_import(name, *args, **kwargs)

__builtins__['__import__'] = _restricted_import";

            // The import hook returns the shims for json and random. For os it deletes each listed
            // attribute from the imported module and ignores names that are missing. Any other
            // name is judged by the part before its first dot: 'xml.dom' is checked as 'xml',
            // which is not allowed, so it raises ImportError, while 'collections.abc' passes as
            // 'collections'. The blocked list is checked before the allowed list, and both error
            // messages contain 'is not allowed', which FormatPythonError marks with a lock symbol.
            try
            {
                // The hooks run in a scope of their own: what they keep (the original import and
                // open, sys) stays out of the scripts' reach
                ScriptScope hookScope = engine.CreateScope();
                // The hook function looks the shims up by name in its own globals, so they are
                // copied into the hook scope before the hook code runs.
                hookScope.SetVariable("_json_shim", scope.GetVariable("_json_shim"));
                hookScope.SetVariable("_random_shim", scope.GetVariable("_random_shim"));
                engine.Execute(blockingCode, hookScope);
                
                // Also make file operations read-only
                string noFileWrite = @"_original_open = open
def _safe_open(file, mode='r', *args, **kwargs):
    if 'w' in mode or 'a' in mode or '+' in mode or 'x' in mode:
        raise RuntimeError('🔒 Security: File Write Access is DENIED. Read-only allowed.')
    return _original_open(file, mode, *args, **kwargs)
__builtins__['open'] = _safe_open";
                // Modes are checked by substring, so 'r' and 'rb' pass while 'w', 'ab', 'r+' and
                // 'x' raise RuntimeError; a call without a mode defaults to 'r'.
                engine.Execute(noFileWrite, hookScope);
            }
            catch (Exception ex)
            {
                // Unlike the constant injections below, a failure here reaches Initialize's catch,
                // which nulls the engine so that no script runs without the hooks.
                throw new Exception("Failed to set up import restrictions: " + ex.Message, ex);
            }

            // Create PpSlideLayout constants class
            string layoutSetup = @"class _LayoutEnum:
    ppLayoutTitle = 1
    ppLayoutText = 2
    ppLayoutBlank = 12
    ppLayoutTitleOnly = 11
    ppLayoutObject = 16
    ppLayoutComparison = 34
    ppLayoutContentWithCaption = 35

PpSlideLayout = _LayoutEnum()
globals().update((k, v) for k, v in vars(_LayoutEnum).items() if k.startswith('ppLayout'))";

            try
            {
                // Each layout name becomes both an attribute of PpSlideLayout and a global,
                // because globals().update copies every class member whose name starts with
                // ppLayout.
                engine.Execute(layoutSetup, scope);
            }
            catch (Exception ex)
            {
                // A failure here is only logged, and initialization continues without the layout
                // names.
                System.Diagnostics.Debug.WriteLine("Failed to create layout class: " + ex.Message);
            }
            
            // Inject MSO constants from the cached capabilities
            InjectShapeConstants();
            // Each injector loads the cached capabilities on its own and logs its errors instead
            // of throwing, so one failed table leaves the others in place.
            InjectAnimationConstants();
            InjectFormattingConstants();
            InjectColorConstants();
            // Runs last because the aliases are assigned from the msoShape names that
            // InjectShapeConstants defines; if those are missing, the first assignment raises
            // NameError and no alias is defined.
            InjectShapeAliases();
        }

        /// <summary>
        /// Injects shape alias constants (common AI-invented names map to real MSO values)
        /// </summary>
        private void InjectShapeAliases()
        {
            try
            {
                string shapeAliasesScript = @"# Shape aliases for common AI-invented names
msoShapeStar5 = msoShape5pointStar
msoShapeStar4 = msoShape4pointStar
msoShapeStar6 = msoShape6pointStar
msoShapeStar8 = msoShape8pointStar
msoShape5Star = msoShape5pointStar
msoShape4Star = msoShape4pointStar
msoShapeStar = msoShape5pointStar
msoShapeCircle = msoShapeOval
msoShapeSquare = msoShapeRectangle
msoShapeTriangle = msoShapeIsoscelesTriangle";
                // All aliases run as one script, so an error on one line leaves the aliases after
                // it undefined; the error is logged below.
                engine.Execute(shapeAliasesScript, scope);
                System.Diagnostics.Debug.WriteLine("PythonExecutor: Injected shape aliases");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to inject shape aliases: " + ex.Message);
            }
        }

        /// <summary>
        /// Injects AI-favorite color constants as globals (BGR values for PowerPoint)
        /// </summary>
        private void InjectColorConstants()
        {
            try
            {
                // PowerPoint reads these values in BGR order, with red in the low byte and blue in
                // the high byte: ORANGE 0x00A5FF is red FF, green A5, blue 00. CYAN and AQUA share
                // a value, and so do SILVER and LIGHT_GRAY.
                string colorScript = @"# Color constants (BGR format for PowerPoint)
RED = 0xFF
GREEN = 0xFF00
BLUE = 0xFF0000
YELLOW = 0x00FFFF
CYAN = 0xFFFF00
MAGENTA = 0xFF00FF
WHITE = 0xFFFFFF
BLACK = 0x000000
ORANGE = 0x00A5FF
PURPLE = 0x800080
PINK = 0xCBC0FF
GOLD = 0x00D7FF
LIGHT_BLUE = 0xFFBF00
DARK_GREEN = 0x008000
GRAY = 0x808080
LIGHT_GRAY = 0xC0C0C0
DARK_GRAY = 0x404040
BROWN = 0x2A2AA5
NAVY = 0x800000
TEAL = 0x808000
MAROON = 0x000080
OLIVE = 0x008080
LIME = 0x00FF00
AQUA = 0xFFFF00
SILVER = 0xC0C0C0
CORAL = 0x507FFF
SALMON = 0x7280FA
TURQUOISE = 0xD0E040
VIOLET = 0xEE82EE
INDIGO = 0x82004B";
                engine.Execute(colorScript, scope);
                // The count in this message is literal text, so it has to be edited whenever the
                // list changes.
                System.Diagnostics.Debug.WriteLine("PythonExecutor: Injected 30 color constants");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to inject color constants: " + ex.Message);
            }
        }

        /// <summary>
        /// Dynamically injects the msoShape constants from the cached capabilities
        /// </summary>
        private void InjectShapeConstants()
        {
            // Load cached capabilities (instant)
            CapabilitiesData capabilities = CapabilityScanner.LoadCachedCapabilities();
            
            // Returns without logging. Besides skipping the constants, this guard avoids emitting
            // a class header with no body, which Python would reject.
            if (capabilities == null || capabilities.Shapes.Count == 0)
            {
                return;
            }
            
            try
            {
                // Build Python code that creates the MsoShapes class and individual constants
                StringBuilder pythonCode = new StringBuilder();
                
                // Create class with all shape constants
                pythonCode.AppendLine("class _MsoShapes:");
                // Only '-' and ' ' are replaced. A shape named 'a b' with value 5 becomes the line
                // '    a_b = 5' inside the class. Any other character that is invalid in an
                // identifier makes the whole generated script fail to compile, so none of its
                // names are defined and the error is only logged.
                foreach (var shape in capabilities.Shapes)
                {
                    // Replace dashes and spaces with underscores for valid Python identifiers
                    string pythonName = shape.Name.Replace("-", "_").Replace(" ", "_");
                    // The four-space indent places each assignment inside the _MsoShapes class
                    // body.
                    pythonCode.AppendLine($"    {pythonName} = {shape.Value}");
                }
                
                // Create MsoShapes instance
                pythonCode.AppendLine("MsoShapes = _MsoShapes()");
                
                // Also add direct constants for convenience (mso* prefix)
                foreach (var shape in capabilities.Shapes)
                {
                    string pythonName = shape.Name.Replace("-", "_").Replace(" ", "_");
                    // The same names are also emitted as globals; if two capability names map to
                    // the same identifier, the later assignment wins.
                    pythonCode.AppendLine($"{pythonName} = {shape.Value}");
                }
                
                // Execute the Python code
                engine.Execute(pythonCode.ToString(), scope);
                
                System.Diagnostics.Debug.WriteLine($"PythonExecutor: Injected {capabilities.Shapes.Count} shape constants");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to inject shape constants: " + ex.Message);
            }
        }

        /// <summary>
        /// Dynamically injects the animation constants from the cached capabilities
        /// </summary>
        private void InjectAnimationConstants()
        {
            CapabilitiesData capabilities = CapabilityScanner.LoadCachedCapabilities();
            
            // The empty-list guard has the same role as for shapes: a class with no body would not
            // compile.
            if (capabilities == null || capabilities.Animations.Count == 0)
            {
                return;
            }
            
            try
            {
                StringBuilder pythonCode = new StringBuilder();
                
                // Create class with all animation constants
                pythonCode.AppendLine("class _MsoAnimations:");
                // Identifiers are built as for shapes: 'a-b' becomes 'a_b', and any other
                // character is passed through unchanged.
                foreach (var anim in capabilities.Animations)
                {
                    string pythonName = anim.Name.Replace("-", "_").Replace(" ", "_");
                    pythonCode.AppendLine($"    {pythonName} = {anim.Value}");
                }
                pythonCode.AppendLine("MsoAnimations = _MsoAnimations()");
                
                // Direct constants
                foreach (var anim in capabilities.Animations)
                {
                    string pythonName = anim.Name.Replace("-", "_").Replace(" ", "_");
                    pythonCode.AppendLine($"{pythonName} = {anim.Value}");
                }
                
                // All animation constants are compiled as one script, so a single invalid name
                // means none of them are defined.
                engine.Execute(pythonCode.ToString(), scope);
                System.Diagnostics.Debug.WriteLine($"PythonExecutor: Injected {capabilities.Animations.Count} animation constants");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to inject animation constants: " + ex.Message);
            }
        }

        /// <summary>
        /// Dynamically injects the formatting constants from the cached capabilities
        /// </summary>
        private void InjectFormattingConstants()
        {
            CapabilitiesData capabilities = CapabilityScanner.LoadCachedCapabilities();
            
            if (capabilities == null || capabilities.FormattingConstants.Count == 0)
            {
                return;
            }
            
            try
            {
                StringBuilder pythonCode = new StringBuilder();
                
                // Formatting constants are emitted only as globals, with no wrapper class.
                foreach (var fmt in capabilities.FormattingConstants)
                {
                    string pythonName = fmt.Name.Replace("-", "_").Replace(" ", "_");
                    pythonCode.AppendLine($"{pythonName} = {fmt.Value}");
                }
                
                // Runs in the shared scope, so a formatting name that matches an earlier shape or
                // animation global overwrites it.
                engine.Execute(pythonCode.ToString(), scope);
                System.Diagnostics.Debug.WriteLine($"PythonExecutor: Injected {capabilities.FormattingConstants.Count} formatting constants");
            }
            catch (Exception ex)
            {
                System.Diagnostics.Debug.WriteLine("Failed to inject formatting constants: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds helper functions that hide complex .NET operations from Python code
        /// </summary>
        private void AddHelperFunctions()
        {
            // add_slide: Adds a new slide to the presentation and returns it
            scope.SetVariable("add_slide", new Func<int, Slide>((layout) =>
            {
                try
                {
                    // Get the presentation from scope
                    object presentationObj;
                    // The presentation is read from the scope at call time, so after
                    // UpdatePresentation the helper acts on the newly bound presentation.
                    if (!scope.TryGetVariable("presentation", out presentationObj) || presentationObj == null)
                    {
                        throw new Exception("No presentation is available. Please open or create a presentation first.");
                    }

                    Presentation presentation = (Presentation)presentationObj;

                    // Add slide at the end
                    int slideCount = presentation.Slides.Count;
                    // Slide indexes are one-based, so Count + 1 appends: a deck with 3 slides gets
                    // the new slide at index 4. The integer layout is cast without any check, and
                    // the COM call decides whether it is valid.
                    Slide newSlide = presentation.Slides.Add(slideCount + 1, (PpSlideLayout)layout);

                    return newSlide;
                }
                catch (Exception ex)
                {
                    // Every failure, including the missing-presentation case, reaches the script
                    // wrapped with the 'Failed to add slide' prefix.
                    throw new Exception("Failed to add slide: " + ex.Message);
                }
            }));

            // Custom print function that writes to our buffer
            Action<object> customPrint = (obj) =>
            {
                if (obj != null)
                {
                    // Each call adds exactly one line. A script that calls print as a function
                    // with one argument reaches this delegate, not the stdout stream.
                    outputText.AppendLine(obj.ToString());
                }
                else
                {
                    // A Python None reaches the delegate as null and is written out in Python's
                    // spelling.
                    outputText.AppendLine("None");
                }
            };
            // Binding print in the scope puts this delegate in place of the built-in name for
            // scripts that run in this scope.
            scope.SetVariable("print", customPrint);

            // Professional HTTP GET helper: Returns string content of a URL
            scope.SetVariable("fetch", new Func<string, string>((url) =>
            {
                try
                {
                    // A new client is created and disposed on every call. DownloadString blocks
                    // the calling thread until the response arrives, and the body is decoded as
                    // UTF-8.
                    using (var client = new System.Net.WebClient())
                    {
                        client.Encoding = Encoding.UTF8;
                        client.Headers.Add("User-Agent", "CodedSlide/1.0");
                        return client.DownloadString(url);
                    }
                }
                catch (Exception ex)
                {
                    // Network and HTTP errors reach the script as one exception whose message
                    // carries the 'Fetch Error' prefix.
                    throw new Exception("Fetch Error: " + ex.Message);
                }
            }));

            // Professional Image Downloader: Downloads to a temp file and returns the path
            scope.SetVariable("download_image", new Func<string, string>((url) =>
            {
                string tempFile = null;
                try
                {
                    // GetTempFileName creates an empty .tmp file on disk right away, and
                    // DownloadFile then overwrites it. The returned path keeps the .tmp extension
                    // whatever the image type.
                    tempFile = System.IO.Path.GetTempFileName();
                    using (var client = new System.Net.WebClient())
                    {
                        client.Headers.Add("User-Agent", "CodedSlide/1.0");
                        client.DownloadFile(url, tempFile);
                    }
                    // On success the file belongs to the caller; nothing in this class deletes it.
                    return tempFile;
                }
                catch (Exception ex)
                {
                    // On failure the placeholder file is deleted before the error is raised to the
                    // script.
                    if (tempFile != null) File.Delete(tempFile);
                    throw new Exception("Download Error: " + ex.Message);
                }
            }));
        }

        /// <summary>
        /// Executes Python code and returns the result
        /// </summary>
        public ExecutionResult Execute(string pythonCode)
        {
            // A new result starts with Success false; each path below sets either Output or
            // ErrorMessage, never both.
            ExecutionResult result = new ExecutionResult();

            try
            {
                System.Diagnostics.Debug.WriteLine("Execute: Starting Python execution");
                
                // Security check
                if (ContainsDangerousCode(pythonCode))
                {
                    // Rejected before the buffers are cleared and before the engine is touched, so
                    // no part of the script runs.
                    result.Success = false;
                    result.ErrorMessage = "🔒 Security: Code contains restricted operations (file system, network, or system access)";
                    return result;
                }
                
                // Clear previous output
                outputText.Clear();
                errorText.Clear();
                // SetLength(0) also moves the position back to zero, so this run's output is not
                // appended after the previous run's bytes.
                outputStream.SetLength(0);
                errorStream.SetLength(0);
                System.Diagnostics.Debug.WriteLine("Execute: Cleared buffers");

                // Redirect Python stdout/stderr to our custom streams
                StreamWriter writer = new StreamWriter(outputStream, Encoding.UTF8);
                StreamWriter errorWriter = new StreamWriter(errorStream, Encoding.UTF8);
                writer.AutoFlush = true;
                errorWriter.AutoFlush = true;
                System.Diagnostics.Debug.WriteLine("Execute: Setting up IO streams");

                // Set up engine I/O
                engine.Runtime.IO.SetOutput(outputStream, Encoding.UTF8);
                // The engine is redirected on every call, writing UTF-8 bytes straight into the
                // two memory streams.
                engine.Runtime.IO.SetErrorOutput(errorStream, Encoding.UTF8);

                // Execute the Python code
                System.Diagnostics.Debug.WriteLine("Execute: About to execute Python code");
                System.Diagnostics.Debug.WriteLine($"Execute: Code length: {pythonCode.Length} characters");
                // Python exceptions surface here as .NET exceptions. The catch blocks below do not
                // read the streams, so anything printed before the failure is not returned.
                engine.Execute(pythonCode, scope);
                System.Diagnostics.Debug.WriteLine("Execute: Python execution completed");

                // Flush all writers
                writer.Flush();
                errorWriter.Flush();

                // Read the output
                outputStream.Position = 0;
                // Reads from the start of the rewound stream; the engine's writes leave the
                // position at the end, where ReadToEnd would return nothing.
                string consoleOutput = new StreamReader(outputStream, Encoding.UTF8).ReadToEnd();
                errorStream.Position = 0;
                string consoleError = new StreamReader(errorStream, Encoding.UTF8).ReadToEnd();
                System.Diagnostics.Debug.WriteLine($"Execute: Output length: {consoleOutput.Length}, Errors length: {consoleError.Length}");
                
                // Combine with any direct console writes
                string fullOutput = outputText.ToString() + consoleOutput;
                // Delegate text always comes before stream text, whatever order the script wrote
                // them in.
                string fullError = errorText.ToString() + consoleError;

                // Check if there were errors
                if (!string.IsNullOrEmpty(fullError.Trim()))
                {
                    // Any non-whitespace text on stderr marks the run as failed even when the
                    // script finished, and the output is then dropped.
                    result.Success = false;
                    result.ErrorMessage = fullError.Trim();
                    System.Diagnostics.Debug.WriteLine("Execute: Errors detected: " + result.ErrorMessage);
                }
                else
                {
                    result.Success = true;
                    // If nothing was printed, Output is an empty string; the ribbon then shows no
                    // output box.
                    result.Output = fullOutput.Trim();
                    System.Diagnostics.Debug.WriteLine("Execute: Success! Output: " + result.Output);
                }
            }
            catch (Microsoft.Scripting.SyntaxErrorException synEx)
            {
                // Syntax errors from IronPython
                result.Success = false;
                // A syntax error is raised while the code is compiled, so no statement in the
                // script has run. The line is appended only when the engine reports a positive
                // line number.
                result.ErrorMessage = "✗ SyntaxError: " + synEx.Message;
                if (synEx.Line > 0)
                {
                    result.ErrorMessage += $" (line {synEx.Line})";
                }
                System.Diagnostics.Debug.WriteLine("Execute: SyntaxError - " + result.ErrorMessage);
            }
            catch (Exception ex)
            {
                result.Success = false;
                // Messages from the import hook and Python tracebacks are reshaped by
                // FormatPythonError before they are shown.
                result.ErrorMessage = "✗ Error: " + FormatPythonError(ex);
                System.Diagnostics.Debug.WriteLine("Execute: Exception - " + ex.GetType().Name + ": " + ex.Message);
                System.Diagnostics.Debug.WriteLine("Execute: Stack trace: " + ex.StackTrace);
            }

            System.Diagnostics.Debug.WriteLine($"Execute: Returning result - Success={result.Success}");
            return result;
        }
        
        /// <summary>
        /// Checks if Python code contains dangerous operations
        /// </summary>
        private bool ContainsDangerousCode(string code)
        {
            // The whole text is lowercased and searched for substrings, comments and string
            // literals included: x = 'System.Net' is rejected, and so is retrieval(x), because it
            // contains 'eval('. A null code string throws here and is reported by Execute's
            // general catch.
            string lowerCode = code.ToLower();
            
            // List of dangerous patterns that indicate file/system operations
            string[] dangerousPatterns = {
                "system.io.file",
                "system.io.directory",
                "system.diagnostics.process",
                "system.net",
                "microsoft.win32.registry",
                ".deletedirectory",
                ".deletefile",
                "process.start",
                "registry.",
                "exec(",
                "eval(",
                "compile("
            };
            
            // The first matching pattern decides; it is logged, and the caller shows one generic
            // message.
            foreach (var pattern in dangerousPatterns)
            {
                if (lowerCode.Contains(pattern))
                {
                    System.Diagnostics.Debug.WriteLine($"Security: Blocked dangerous pattern: {pattern}");
                    return true;
                }
            }
            
            return false;
        }

        /// <summary>
        /// Formats Python exceptions for user-friendly display
        /// </summary>
        private string FormatPythonError(Exception ex)
        {
            string message = ex.Message;
            
            // Shorten Python traceback details if too verbose
            if (message.Contains("Traceback"))
            {
                var lines = message.Trim().Split('\n');
                foreach (var line in lines)
                {
                    if (line.Trim().StartsWith("File") || line.Contains("line"))
                    {
                        // The location, then the last line: the error's type and message
                        return line.Trim() + ": " + lines[lines.Length - 1].Trim();
                    }
                }
            }

            // Handle common Python errors
            if (ex is System.MissingMemberException)
            {
                // Missing members are labelled with Python's name for the error.
                return "AttributeError: " + message;
            }
            else if (message.Contains("is not allowed"))
            {
                // Show security violations prominently
                return "🔒 " + message;
            }

            // Everything else is shown unchanged, including tracebacks in which no line matched.
            return message;
        }
    }

    /// <summary>
    /// Result of Python code execution
    /// </summary>
    public class ExecutionResult
    {
        /// <summary>
        /// When Success is true, Output is set, possibly empty, and ErrorMessage is null; when it
        /// is false, only ErrorMessage is set.
        /// </summary>
        public bool Success { get; set; }
        public string Output { get; set; }
        public string ErrorMessage { get; set; }
    }

    /// <summary>
    /// JSON wrapper for Python scripts to use .NET JSON library
    /// </summary>
    public class JsonWrapper
    {
        public object loads(string json)
        {
            // Called without a target type, Json.NET returns its own JObject, JArray or JValue
            // objects rather than Python dicts and lists.
            return Newtonsoft.Json.JsonConvert.DeserializeObject(json);
        }

        public string dumps(object obj)
        {
            // Serialization follows Json.NET's rules for whatever .NET object the script passes
            // in.
            return Newtonsoft.Json.JsonConvert.SerializeObject(obj);
        }
    }

    /// <summary>
    /// Random wrapper for Python scripts to use .NET Random library
    /// </summary>
    public class RandomWrapper
    {
        /// <summary>
        /// One generator per wrapper, and Initialize creates one wrapper, so every script run draws
        /// from the same sequence.
        /// </summary>
        private readonly System.Random _rng = new System.Random();

        public int randint(int a, int b)
        {
            // Adding one makes the upper bound inclusive, as in Python: randint(1, 6) calls
            // Next(1, 7) and returns 1 to 6. Next throws when a is greater than b + 1.
            return _rng.Next(a, b + 1);
        }

        public double random()
        {
            // Returns a value in [0, 1), the same range as Python's random().
            return _rng.NextDouble();
        }

        public object choice(object seq)
        {
            try
            {
                // The non-generic IList is tried first, then IList<object>. An empty sequence, an
                // unsupported type or any exception gives null instead of a Python error.
                var list = seq as System.Collections.IList;
                if (list != null && list.Count > 0)
                {
                    return list[_rng.Next(0, list.Count)];
                }
                var genericList = seq as System.Collections.Generic.IList<object>;
                if (genericList != null && genericList.Count > 0)
                {
                    return genericList[_rng.Next(0, genericList.Count)];
                }
            }
            catch { }
            return null;
        }
    }
}
