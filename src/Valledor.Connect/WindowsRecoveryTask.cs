/*
 * Registers, removes or verifies a Windows Task Scheduler task that runs the installed executable
 * with --recover-silent as SYSTEM shortly after boot, and refuses to act unless the installation
 * and the task both pass strict checks. Register, Unregister and Verify all call Execute. Execute
 * requires an elevated administrator, validates the versioned install folder under Program Files
 * and the ACLs of it and of each loaded assembly, then drives the Schedule.Service COM object
 * through dynamic calls. An existing task's XML is normalized by NormalizeSchedulerDefaults and
 * compared with what BuildTaskXml would produce, and its live descriptor and principal are checked
 * before it is kept, replaced or deleted. Every failure is rethrown as an IOException carrying a
 * stage code, and COM objects are released in finally blocks.
 */
namespace Valledor.Connect;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

public static class WindowsRecoveryTask
{
    /// <summary>
    /// Task name in the scheduler's root folder; BuildTaskXml also writes it as the URI with a
    /// leading backslash, and ValidateExistingTaskXml requires that URI exactly.
    /// </summary>
    internal const string TaskName = "LorriLin.GEO5Connect.Recovery";
    /// <summary>
    /// Author and Description are compared by exact string equality when a task is validated, so
    /// changing either makes tasks registered with the old text fail the ownership check.
    /// </summary>
    internal const string TaskAuthor = "LorriLin VALLEDOR Connect";
    internal const string TaskDescription =
        "LorriLin VALLEDOR Connect network recovery; owned task contract v1.";

    /// <summary>
    /// Only these three SIDs pass Trusted, which the owner and access-entry checks for files,
    /// folders and task descriptors all rely on.
    /// </summary>
    private const string SystemSid = "S-1-5-18";
    private const string AdministratorsSid = "S-1-5-32-544";
    private const string TrustedInstallerSid = "S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464";
    /// <summary>
    /// Descriptor passed to RegisterTask and expected in RegistrationInfo/SecurityDescriptor;
    /// ValidateTaskSecurity then checks the descriptor the scheduler actually stored.
    /// </summary>
    private const string TaskSecurity = "O:BAG:SYD:P(A;;GA;;;SY)(A;;GA;;;BA)";
    /// <summary>
    /// Every element that is built or looked up is qualified with this namespace, so elements in
    /// any other namespace are simply not found and fail the checks.
    /// </summary>
    private static readonly XNamespace TaskNamespace = "http://schemas.microsoft.com/windows/2004/02/mit/task";

    /// <summary>
    /// Creates the task, or replaces one that passes validation, and then reads it back to confirm
    /// what the scheduler stored.
    /// </summary>
    public static void Register()
    {
        Execute(register: true);
    }

    /// <summary>
    /// Deletes the task only after it passes the same checks as Verify; when no task exists it
    /// succeeds without doing anything.
    /// </summary>
    public static void Unregister()
    {
        Execute(register: false);
    }

    /// <summary>
    /// Changes nothing; requires the registry record, the uninstaller and a valid existing task,
    /// and throws IOException otherwise.
    /// </summary>
    public static void Verify()
    {
        Execute(register: false, verifyOnly: true);
    }

    /// <summary>
    /// verifyOnly takes precedence over register. failureStage is set before each step, so the
    /// wrapped exception shows where the run stopped.
    /// </summary>
    private static void Execute(bool register, bool verifyOnly = false)
    {
        // This check is outside the try, so on other platforms the PlatformNotSupportedException
        // escapes without being wrapped.
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException("Задача восстановления поддерживается только в Windows.");
        }

        // COM objects are kept in locals declared outside the try, so finally can release every
        // one that was obtained, even after a failure.
        object? scheduler = null;
        object? folder = null;

        object? existing = null;

        object? registered = null;

        // Stays ACL through the administrator, installation and assembly checks, so any failure in
        // those steps reports that stage.
        string failureStage = "ACL";

        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // A process that is not elevated fails here; the bare IOException is replaced in the
            // catch below by the message for the current mode.
            if (!new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator))
            {
                throw new IOException();
            }

            // The running executable must pass ValidateInstallation, which ties it to an app-x.y.z
            // folder directly under InstallationRoot.
            string executable = Environment.ProcessPath ?? throw new IOException();
            string installRoot = InstallationRoot();
            ValidateInstallation(executable, installRoot);
            string executableDir = Path.GetDirectoryName(executable)!;
            // Every loaded assembly must lie in the executable's folder and have protected
            // permissions.
            if (!SamePath(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar), executableDir))
            {
                throw new IOException();
            }
            // Dynamic assemblies have no file and are skipped. An empty Location, as for
            // assemblies loaded from a byte array or bundled into a single file, is rejected, and
            // each assembly file must pass ValidateProtectedEntry.
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (assembly.IsDynamic)
                {
                    continue;
                }
                string assemblyPath = assembly.Location;
                if (assemblyPath.Length == 0 || !IsDescendant(assemblyPath, executableDir))
                {
                    throw new IOException();
                }
                ValidateProtectedEntry(new FileInfo(assemblyPath));
            }
            // For Verify, the registry record and the uninstaller are checked before the scheduler
            // is contacted.
            if (verifyOnly)
            {
                failureStage = "VERIFY";
                ValidateCompletedInstallation(executable, installRoot);
            }

            failureStage = verifyOnly ? "VERIFY" : "REGISTER";
            // The scheduler is created late-bound by ProgID and used through dynamic, so a wrong
            // member name fails only at run time, inside the try.
            dynamic createdScheduler = Activator.CreateInstance(
                Type.GetTypeFromProgID("Schedule.Service", true) ?? throw new IOException()) ??
                throw new IOException();
            scheduler = createdScheduler;
            createdScheduler.Connect();
            folder = createdScheduler.GetFolder("\\");
            dynamic currentFolder = folder;

            // The lambda lets GetExistingTask turn the scheduler's not-found failure into null
            // while any other failure propagates.
            existing = GetExistingTask(() => currentFolder.GetTask(TaskName));

            if (existing != null)
            {
                failureStage = "EXISTING";
                dynamic existingTask = existing;
                // Only a registration may accept a task that points to another app-x.y.z folder of
                // the same installation, so an update can replace it; unregister and verify
                // require the current executable exactly.
                string actualExecutable = ValidateExistingTaskXml(
                    (string)existingTask.Xml,
                    executable,
                    allowPreviousVersion: register && !verifyOnly);
                // The task's own executable must still pass the installation checks, so a task
                // that points to a removed or altered version folder blocks all three operations.
                ValidateInstallation(actualExecutable, installRoot);
                // The scheduler's live descriptor is read here, not only the copy in the XML.
                ValidateTaskSecurity((string)existingTask.GetSecurityDescriptor(7));
                ValidatePrincipal(existing);
                // A running task is left alone.
                if ((int)existingTask.State == 4)
                {
                    throw new IOException();
                }
            }

            // Verify succeeds only when a task exists and it passed every check above.
            if (verifyOnly)
            {
                failureStage = "VERIFY";
                if (existing == null)
                {
                    throw new IOException();
                }
                return;
            }

            // Unregister reaches this point only after an existing task has passed validation; if
            // there is no task, nothing is deleted and no error is raised.
            if (!register)
            {
                failureStage = "REGISTER";
                if (existing != null)
                {
                    currentFolder.DeleteTask(TaskName, 0);
                }
                return;
            }

            failureStage = "XML";
            string xml = BuildTaskXml(executable);
            failureStage = "REGISTER";
            // The arguments are the name, the XML, a creation flag that differs when a task
            // already exists, the SYSTEM SID, no password, logon type 5 (the LogonService value
            // ValidatePrincipalIdentity requires) and the descriptor string.
            dynamic registeredTask = currentFolder.RegisterTask(
                TaskName,
                xml,
                existing == null ? 2 : 6,
                SystemSid,
                null,
                5,
                TaskSecurity);
            registered = registeredTask;
            failureStage = "XML";
            // The stored task is read back and checked with allowPreviousVersion false, so the XML
            // as the scheduler rewrote it must still match the contract for the current
            // executable.
            ValidateExistingTaskXml((string)registeredTask.Xml, executable);
            failureStage = "ACL";
            ValidateTaskSecurity((string)registeredTask.GetSecurityDescriptor(7));
            failureStage = "VERIFY";
            ValidatePrincipal(registered);
        }
        catch (Exception exception) when (exception is not OutOfMemoryException and not StackOverflowException)
        {
            // Every other exception, including InvalidOperationException or XmlException from the
            // XML helpers, is replaced by a single IOException whose message depends on the mode.
            string operation = verifyOnly
                ? "Не подтверждена завершённая установка и автоматическое восстановление VALLEDOR Connect. Повторите установку программы перед подключением."
                : register
                    ? "Не удалось безопасно зарегистрировать восстановление VALLEDOR Connect при запуске Windows. Установка не завершена."
                    : "Не удалось безопасно удалить задачу восстановления VALLEDOR Connect. Удаление файлов остановлено.";
            // The stage is appended as a code to the message and stored in Data along with the
            // inner HResult as eight hex digits; for example, an HResult of -1 is recorded as
            // 0xFFFFFFFF.
            throw new IOException(operation + " [VALLEDOR-RECOVERYTASK-" + failureStage + "]")
            {
                Data = { ["RecoveryTaskStage"] = failureStage, ["RecoveryTaskHResult"] = "0x" + exception.HResult.ToString("X8", CultureInfo.InvariantCulture) }
            };
        }
        finally
        {
            // Distinct by reference keeps one wrapper from being released twice when two locals
            // hold the same object. Release errors are swallowed so they cannot replace the result
            // or the wrapped exception.
            foreach (object? comObject in new object?[] { registered, existing, folder, scheduler }.OfType<object>().Distinct(ReferenceEqualityComparer.Instance))
            {
                try
                {
                    if (Marshal.IsComObject(comObject))
                    {
                        Marshal.FinalReleaseComObject(comObject);
                    }
                }
                catch (Exception)
                { }
            }
        }
    }

    /// <summary>
    /// Returns null only when the lookup throws with the HResult tested below. A null result or any
    /// other exception counts as an error, so a failing scheduler is not mistaken for a missing
    /// task.
    /// </summary>
    internal static object? GetExistingTask(Func<object> lookup)
    {
        ArgumentNullException.ThrowIfNull(lookup);
        try
        {
            return lookup() ?? throw new IOException("Планировщик не вернул объект задачи.");
        }
        catch (Exception exception) when (exception.HResult == unchecked((int)0x80070002))
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the task contract as one unformatted line. ValidateExistingTaskXml also uses this
    /// output as its reference, so every value here defines what an existing task must contain. The
    /// working directory is the executable's folder, taken by WindowsDirectory.
    /// </summary>
    internal static string BuildTaskXml(string executable)
    {
        string directory = WindowsDirectory(executable);
        var document = new XDocument(
            new XElement(TaskNamespace + "Task",
                new XAttribute("version", "1.3"),
                new XElement(TaskNamespace + "RegistrationInfo",
                    new XElement(TaskNamespace + "SecurityDescriptor", TaskSecurity),
                    new XElement(TaskNamespace + "Author", TaskAuthor),
                    new XElement(TaskNamespace + "Description", TaskDescription),
                    new XElement(TaskNamespace + "URI", "\\" + TaskName)),
                new XElement(TaskNamespace + "Triggers",
                    new XElement(TaskNamespace + "BootTrigger",
                        new XElement(TaskNamespace + "Enabled", "true"),
                        new XElement(TaskNamespace + "Delay", "PT5S"))),
                new XElement(TaskNamespace + "Principals",
                    new XElement(TaskNamespace + "Principal",
                        new XAttribute("id", "Recovery"),
                        new XElement(TaskNamespace + "UserId", SystemSid),
                        new XElement(TaskNamespace + "RunLevel", "HighestAvailable"))),
                new XElement(TaskNamespace + "Settings",
                    new XElement(TaskNamespace + "MultipleInstancesPolicy", "IgnoreNew"),
                    new XElement(TaskNamespace + "DisallowStartIfOnBatteries", "false"),
                    new XElement(TaskNamespace + "StopIfGoingOnBatteries", "false"),
                    new XElement(TaskNamespace + "AllowHardTerminate", "true"),
                    new XElement(TaskNamespace + "StartWhenAvailable", "true"),
                    new XElement(TaskNamespace + "RunOnlyIfNetworkAvailable", "false"),
                    new XElement(TaskNamespace + "UseUnifiedSchedulingEngine", "true"),
                    new XElement(TaskNamespace + "IdleSettings",
                        new XElement(TaskNamespace + "Duration", "PT10M"),
                        new XElement(TaskNamespace + "WaitTimeout", "PT1H"),
                        new XElement(TaskNamespace + "StopOnIdleEnd", "false"),
                        new XElement(TaskNamespace + "RestartOnIdle", "false")),
                    new XElement(TaskNamespace + "AllowStartOnDemand", "true"),
                    new XElement(TaskNamespace + "Enabled", "true"),
                    new XElement(TaskNamespace + "Hidden", "false"),
                    new XElement(TaskNamespace + "RunOnlyIfIdle", "false"),
                    new XElement(TaskNamespace + "WakeToRun", "false"),
                    new XElement(TaskNamespace + "ExecutionTimeLimit", "PT2M"),
                    new XElement(TaskNamespace + "Priority", "7"),
                    new XElement(TaskNamespace + "RestartOnFailure",
                        new XElement(TaskNamespace + "Interval", "PT1M"),
                        new XElement(TaskNamespace + "Count", "3"))),
                new XElement(TaskNamespace + "Actions", new XAttribute("Context", "Recovery"),
                    new XElement(TaskNamespace + "Exec",
                        new XElement(TaskNamespace + "Command", executable),
                        new XElement(TaskNamespace + "Arguments", "--recover-silent"),
                        new XElement(TaskNamespace + "WorkingDirectory", directory)))));
        return document.ToString(SaveOptions.DisableFormatting);
    }

    /// <summary>
    /// Parses the scheduler's XML, normalizes known defaults, checks it against the contract built
    /// for the task's own command, and returns that command path; any mismatch throws.
    /// </summary>
    internal static string ValidateExistingTaskXml(
        string xml, string executable, bool allowPreviousVersion = false)
    {
        // Length is capped both here and in the reader settings, and DTD processing and external
        // resolution are turned off, before the text is parsed.
        if (xml.Length > 65_536)
        {
            throw new IOException("Неизвестная задача восстановления.");
        }
        using var reader = new StringReader(xml);
        var readerSettings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit,
            XmlResolver = null,
            MaxCharactersInDocument = 65_536
        };
        using var xmlReader = XmlReader.Create(reader, readerSettings);
        // Malformed or oversized input makes Load throw XmlException, which Execute wraps like any
        // other failure.
        XDocument actualDocument = XDocument.Load(xmlReader);
        XNamespace task = TaskNamespace;
        XElement root = actualDocument.Root ?? throw new IOException("Неизвестная задача восстановления.");
        // Only the Scheduler's known defaults are normalized; unknown schemas, attributes and
        // values are rejected.
        NormalizeSchedulerDefaults(root);
        if (root.Name != task + "Task")
        {
            throw new IOException("Неизвестная задача восстановления.");
        }

        string? actualExecutable = root.Element(task + "Actions")?.Element(task + "Exec")?.Element(task + "Command")?.Value;
        // The command must match the versioned path pattern before it is compared or used to build
        // the expected contract.
        if (actualExecutable == null || !ValidVersionedExecutable(actualExecutable))
        {
            throw new IOException("Неизвестная задача восстановления.");
        }
        if (!SameWindowsPath(actualExecutable, executable))
        {
            // For a previous version, both executables' grandparent folders must match. For
            // example, ...\GEO5Connect\app-0.1.13\Valledor.Connect.exe and
            // ...\GEO5Connect\app-0.1.14\Valledor.Connect.exe both reduce to ...\GEO5Connect.
            if (!allowPreviousVersion || !SameWindowsPath(
                    WindowsDirectory(WindowsDirectory(actualExecutable)), WindowsDirectory(WindowsDirectory(executable))))
            {
                throw new IOException("Задача относится к другой установке.");
            }
        }

        // The expected contract is built by the same code and compared section by section.
        XElement expected = XDocument.Parse(BuildTaskXml(actualExecutable)).Root!;
        // Equivalent allows children in any order and equivalent spellings of booleans, durations
        // and integers, but no element may be added or missing.
        foreach (string section in new[] { "Triggers", "Principals", "Actions" })
        {
            if (!Equivalent(root.Element(task + section), expected.Element(task + section)))
            {
                throw new IOException("Неизвестная задача восстановления.");
            }
        }

        // Ownership is shown by exact Author, Description and URI text. SecurityDescriptor may be
        // absent, but if present it must be plain text equal to TaskSecurity.
        XElement? registration = root.Element(task + "RegistrationInfo");
        if (registration == null || registration.Element(task + "Author")?.Value != TaskAuthor ||
            registration.Element(task + "Description")?.Value != TaskDescription ||
            registration.Element(task + "URI")?.Value != "\\" + TaskName)
        {
            throw new IOException("Неизвестный владелец задачи восстановления.");
        }
        XElement? security = registration.Element(task + "SecurityDescriptor");
        if (security != null && (security.HasAttributes || security.HasElements || security.Value != TaskSecurity))
        {
            throw new IOException("Неизвестный дескриптор безопасности задачи восстановления.");
        }

        XElement settings = root.Element(task + "Settings") ?? throw new IOException("Неизвестная задача восстановления.");
        // Each contract setting must be present and equivalent after normalization. A missing
        // setting that NormalizeSchedulerDefaults does not fill, such as
        // DisallowStartIfOnBatteries, fails here.
        foreach (XElement wanted in expected.Element(task + "Settings")!.Elements())
        {
            if (!Equivalent(settings.Element(wanted.Name), wanted))
            {
                throw new IOException("Изменён контракт задачи восстановления.");
            }
        }

        // The root, RegistrationInfo and Settings may hold only known elements, each at most
        // once.
        XElement[] rootChildren = root.Elements().ToArray();
        // Date, Source and Version are allowed in RegistrationInfo even though BuildTaskXml never
        // writes them.
        if (rootChildren.GroupBy(x => x.Name).Any(x => x.Count() != 1) ||
            rootChildren.Any(x => x.Name != task + "RegistrationInfo" && x.Name != task + "Triggers" &&
                x.Name != task + "Principals" && x.Name != task + "Settings" && x.Name != task + "Actions") ||
            registration.Elements().GroupBy(x => x.Name).Any(x => x.Count() != 1) ||
            registration.Elements().Any(x => x.Name != task + "Author" && x.Name != task + "Description" &&
                x.Name != task + "URI" && x.Name != task + "SecurityDescriptor" &&
                x.Name != task + "Date" && x.Name != task + "Source" && x.Name != task + "Version") ||
            settings.Elements().GroupBy(x => x.Name).Any(x => x.Count() != 1))
        {
            throw new IOException("Неизвестная структура задачи восстановления.");
        }
        // Names of the contract's settings; any other element in Settings is examined in the loop
        // below.
        HashSet<XName> knownSettings = expected.Element(task + "Settings")!.Elements().Select(x => x.Name).ToHashSet();
        foreach (XElement setting in settings.Elements().Where(x => !knownSettings.Contains(x.Name)))
        {
            // Unknown settings force the task to be recreated from the contract.
            if (setting.Name != task + "UseUnifiedSchedulingEngine" || setting.Value != "false" ||
                setting.HasAttributes || setting.HasElements)
            {
                throw new IOException("Неизвестная настройка задачи восстановления.");
            }
        }
        return actualExecutable;
    }

    /// <summary>
    /// Changes the parsed task in place so that XML stored by the scheduler in a different but
    /// equivalent form matches BuildTaskXml. It renames the principal context, rewrites a SYSTEM
    /// identity as the SID, fills in omitted defaults and removes tolerated extras. It has to run
    /// before any comparison.
    /// </summary>
    private static void NormalizeSchedulerDefaults(XElement root)
    {
        XNamespace task = TaskNamespace;
        // Accepts only schema versions 1.2 to 1.6, with no root attributes other than version and
        // namespace declarations.
        if (root.Name != task + "Task" ||
            root.Attributes().Any(a => !a.IsNamespaceDeclaration && a.Name != "version") ||
            root.Attribute("version")?.Value is not ("1.2" or "1.3" or "1.4" or "1.5" or "1.6"))
        {
            throw new IOException("Неизвестная схема задачи.");
        }

        XElement? principals = root.Element(task + "Principals");
        // SingleOrDefault throws InvalidOperationException when Principals has more than one
        // child, and that also fails validation.
        XElement? principal = principals?.Elements().SingleOrDefault();
        XElement? actions = root.Element(task + "Actions");
        if (principal != null && actions != null)
        {
            // The principal id may be any nonempty name if Actions refers to it; for example, id
            // Author with Context Author becomes Recovery for both, matching the contract.
            string? priorContext = principal.Attribute("id")?.Value;
            if (string.IsNullOrEmpty(priorContext) || actions.Attribute("Context")?.Value != priorContext)
            {
                throw new IOException("Неизвестный контекст задачи.");
            }
            principal.SetAttributeValue("id", "Recovery");
            actions.SetAttributeValue("Context", "Recovery");
            XElement? identity = principal.Element(task + "UserId");
            // SYSTEM, NT AUTHORITY\SYSTEM and the SID in any case are rewritten as SystemSid; any
            // other identity is left for the Principals comparison to reject.
            if (identity != null && IsSystemIdentity(identity.Value))
            {
                identity.Value = SystemSid;
            }
            XElement[] displayNames = principal.Elements(task + "DisplayName").ToArray();
            if (displayNames.Length > 1 || displayNames.Any(x => x.HasAttributes || x.HasElements))
            {
                throw new IOException("Неизвестный принципал задачи.");
            }
            foreach (XElement displayName in displayNames)
            {
                // A single plain DisplayName does not affect the run context.
                displayName.Remove();
            }
        }

        XElement? settings = root.Element(task + "Settings");
        if (settings != null)
        {
            // Defaults for settings the scheduler may omit. Only missing elements are added; an
            // element that is present keeps its value and must still match the contract.
            foreach ((string name, string value) in new[]
                     {
                         ("MultipleInstancesPolicy", "IgnoreNew"),
                         ("AllowHardTerminate", "true"),
                         ("RunOnlyIfNetworkAvailable", "false"),
                         ("AllowStartOnDemand", "true"),
                         ("Enabled", "true"),
                         ("Hidden", "false"),
                         ("RunOnlyIfIdle", "false"),
                         ("WakeToRun", "false"),
                         ("Priority", "7")
                     })
            {
                XElement? child = settings.Element(task + name);
                if (child == null)
                {
                    // A missing element is replaced by its explicit default.
                    settings.Add(new XElement(task + name, value));
                }
            }

            // StopOnIdleEnd has no default in this list, so an IdleSettings element without it
            // fails the later comparison.
            XElement? idleSettings = settings.Element(task + "IdleSettings");
            if (idleSettings != null)
            {
                foreach ((string name, string value) in new[]
                         {
                             ("Duration", "PT10M"),
                             ("WaitTimeout", "PT1H"),
                             ("RestartOnIdle", "false")
                         })
                {
                    if (idleSettings.Element(task + name) == null)
                    {
                        idleSettings.Add(new XElement(task + name, value));
                    }
                }
            }

            // At most one plain UseUnifiedSchedulingEngine is allowed. For a command in a folder
            // of version 0.1.14 or lower, a missing element or false becomes true; newer versions
            // must already hold true.
            XElement[] engineDefaults = settings.Elements(task + "UseUnifiedSchedulingEngine").ToArray();
            if (engineDefaults.Length > 1 || engineDefaults.Any(x => x.HasAttributes || x.HasElements))
            {
                throw new IOException("Изменена политика задачи.");
            }
            bool legacyEngine = IsLegacyEngineContract(root);
            if (engineDefaults.Length == 0)
            {
                if (!legacyEngine)
                {
                    throw new IOException("Не задана политика планировщика задачи.");
                }
                settings.Add(new XElement(task + "UseUnifiedSchedulingEngine", "true"));
            }
            else if (!IsBoolean(engineDefaults[0].Value, true))
            {
                if (!legacyEngine || !IsBoolean(engineDefaults[0].Value, false))
                {
                    throw new IOException("Изменена политика задачи.");
                }
                engineDefaults[0].Value = "true";
            }

            foreach (XElement childInstance in settings.Elements(task + "DisallowStartOnRemoteAppSession").ToArray())
            {
                // Only a single plain false is allowed; the element is removed.
                if (childInstance.HasAttributes || childInstance.HasElements ||
                    !IsBoolean(childInstance.Value, false) ||
                    settings.Elements(childInstance.Name).Count() != 1)
                {
                    throw new IOException("Изменена политика задачи.");
                }
                childInstance.Remove();
            }
        }

        XElement? boot = root.Element(task + "Triggers")?.Element(task + "BootTrigger");
        if (boot != null && boot.Element(task + "Enabled") == null)
        {
            // A BootTrigger without Enabled means true.
            boot.Add(new XElement(task + "Enabled", "true"));
        }
    }

    /// <summary>
    /// Returns true only for a valid versioned command whose folder version is 0.1.14 or lower; an
    /// invalid path is never treated as legacy.
    /// </summary>
    private static bool IsLegacyEngineContract(XElement root)
    {
        string? executable = root.Element(TaskNamespace + "Actions")?.Element(TaskNamespace + "Exec")?.Element(TaskNamespace + "Command")?.Value;
        if (executable == null || !ValidVersionedExecutable(executable))
        {
            return false;
        }
        string directory = WindowsDirectory(executable);
        // This takes the last folder name and skips the "app-" prefix. For example,
        // ...\app-0.1.14\Valledor.Connect.exe gives "0.1.14", which counts as legacy; "0.1.15" does
        // not.
        string version = directory[(directory.LastIndexOf('\\') + 1)..][4..];
        // Version compares numerically, so 0.1.9 counts as legacy even though the string "0.1.9"
        // sorts after "0.1.14".
        return Version.TryParse(version, out Version? parsed) && parsed <= new Version(0, 1, 14);
    }

    /// <summary>
    /// XmlConvert accepts true, false, 1 and 0 after trimming, so " 1 " matches an expected true.
    /// Other text returns false instead of throwing.
    /// </summary>
    private static bool IsBoolean(string value, bool expected)
    {
        try
        {
            return XmlConvert.ToBoolean(value.Trim()) == expected;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Elements are equivalent when they have the same name and the same non-namespace attributes,
    /// compared as name and value pairs sorted by name, and when their content matches by the rules
    /// below.
    /// </summary>
    private static bool Equivalent(XElement? actual, XElement? expected)
    {
        if (actual == null || expected == null || actual.Name != expected.Name ||
            !actual.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => (a.Name, a.Value))
                .SequenceEqual(expected.Attributes().Where(a => !a.IsNamespaceDeclaration).OrderBy(a => a.Name.ToString()).Select(a => (a.Name, a.Value))))
        {
            return false;
        }

        // For a leaf element, the expected value selects the comparison: booleans, durations and
        // integers by value, and everything else as exact text.
        if (!expected.HasElements)
        {
            if (actual.HasElements)
            {
                return false;
            }
            if (expected.Value is "true" or "false")
            {
                return IsBoolean(actual.Value, expected.Value == "true");
            }
            // Durations are compared as TimeSpan, so PT5S and PT0M5S are equal; a value that does
            // not parse is unequal.
            if (expected.Name.LocalName is "Delay" or "ExecutionTimeLimit" or "Duration" or "WaitTimeout" or "Interval")
            {
                try
                {
                    return XmlConvert.ToTimeSpan(actual.Value) == XmlConvert.ToTimeSpan(expected.Value);
                }
                catch (FormatException)
                {
                    return false;
                }
            }
            else if (expected.Name.LocalName is "Priority" or "Count")
            {
                // The parsed number is reformatted before comparison, so "07" matches "7", while
                // "7.0" does not parse and fails.
                return int.TryParse(actual.Value, out int number) &&
                    number.ToString(CultureInfo.InvariantCulture) == expected.Value;
            }
            return actual.Value == expected.Value;
        }
        // Children may be in any order, but the counts must match and each expected name must
        // appear exactly once, which together rule out extra elements.
        XElement[] actualChildren = actual.Elements().ToArray();
        XElement[] expectedChildren = expected.Elements().ToArray();
        if (actualChildren.Length != expectedChildren.Length)
        {
            return false;
        }
        return expectedChildren.All(wanted => actualChildren.Count(item => item.Name == wanted.Name) == 1 &&
            Equivalent(actualChildren.Single(item => item.Name == wanted.Name), wanted));
    }

    /// <summary>
    /// Program Files as reported for this process, followed by LorriLin\GEO5Connect;
    /// ValidateInstallation requires each executable's grandparent folder to equal this path.
    /// </summary>
    private static string InstallationRoot() =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LorriLin", "GEO5Connect");

    /// <summary>
    /// Accepts only &lt;drive&gt;:\...\LorriLin\GEO5Connect\app-x.y.z\Valledor.Connect.exe, with
    /// any number of folders before LorriLin.
    /// </summary>
    internal static bool ValidVersionedExecutable(string path)
    {
        const string Root = @"[A-Za-z]:\\[^\r\n:]+\\LorriLin\\GEO5Connect";
        const string Version = @"app-(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})\.(?:0|[1-9][0-9]{0,4})";
        // Each version part is 0 or up to five digits without a leading zero, so app-0.1.14 passes
        // and app-0.01.14 fails; case is ignored.
        if (!Regex.IsMatch(path, @"\A" + Root + @"\\" + Version + @"\\Valledor\.Connect\.exe\z",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase))
        {
            return false;
        }
        // Windows ignores trailing dots and spaces in path components, so such components are
        // rejected.
        return path.Split('\\').All(part => part.Length > 0 && part != "." && part != ".." &&
            !part.EndsWith(' ') && !part.EndsWith('.'));
    }

    /// <summary>
    /// Splits at the last backslash only, so C:\a\b.exe gives C:\a. A separator at index 2 or
    /// earlier, as in C:\b.exe or C:\a, throws, so a path never reduces to a drive root.
    /// </summary>
    private static string WindowsDirectory(string path)
    {
        int separator = path.LastIndexOf('\\');
        if (separator <= 2)
        {
            throw new IOException("Недопустимый путь установленного приложения.");
        }
        return path[..separator];
    }
    /// <summary>
    /// Compares the text without normalizing it and is used for values from XML or the registry;
    /// SamePath below resolves both paths to full paths first.
    /// </summary>
    private static bool SameWindowsPath(string left, string right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);
    private static bool SamePath(string left, string right) =>
        string.Equals(Path.GetFullPath(left), Path.GetFullPath(right), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The separator is appended before the prefix test, so C:\app is not taken as the parent of
    /// C:\application\x.
    /// </summary>
    private static bool IsDescendant(string path, string directory)
    {
        string full = Path.GetFullPath(path);
        string expected = Path.GetFullPath(directory).TrimEnd(Path.DirectorySeparatorChar);
        return full.StartsWith(expected + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Reads the 64-bit registry view whatever the process bitness. Version and InstallLocation
    /// must both be plain String values and are read without expansion; then Uninstall.exe in the
    /// install root must exist and be protected.
    /// </summary>
    private static void ValidateCompletedInstallation(string executable, string installRoot)
    {
        // Checked against the registry record of the completed installation.
        using RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using RegistryKey uninstall = hklm.OpenSubKey(@"Software\LorriLin\Geo5Connect", false) ?? throw new IOException();
        if (uninstall.GetValueKind("Version") != RegistryValueKind.String ||
            uninstall.GetValueKind("InstallLocation") != RegistryValueKind.String ||
            !CompletedInstallationMatches(
                uninstall.GetValue("InstallLocation", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
                uninstall.GetValue("Version", null, RegistryValueOptions.DoNotExpandEnvironmentNames) as string,
                executable))
        {
            throw new IOException();
        }

        var uninstaller = new FileInfo(Path.Combine(installRoot, "Uninstall.exe"));
        if (!uninstaller.Exists)
        {
            throw new IOException();
        }
        ValidateProtectedEntry(uninstaller);
    }

    /// <summary>
    /// Example: for ...\GEO5Connect\app-0.1.14\Valledor.Connect.exe, version must be exactly
    /// "0.1.14" and installLocation must equal ...\GEO5Connect ignoring case, so a trailing
    /// backslash fails. Null inputs or an invalid executable path return false.
    /// </summary>
    internal static bool CompletedInstallationMatches(string? installLocation, string? version, string executable)
    {
        if (installLocation == null || version == null || !ValidVersionedExecutable(executable))
        {
            return false;
        }
        string directory = WindowsDirectory(executable);
        string expected = directory[(directory.LastIndexOf('\\') + 1)..][4..];
        return version == expected && SameWindowsPath(installLocation, WindowsDirectory(directory));
    }

    /// <summary>
    /// Checks the executable's path shape and location, its folder chain, every entry in its
    /// version folder, and the presence of the executable, Valledor.Connect.dll and coreclr.dll,
    /// throwing IOException on the first failure.
    /// </summary>
    private static void ValidateInstallation(string executable, string installRoot)
    {
        if (!ValidVersionedExecutable(executable) ||
            !SamePath(WindowsDirectory(WindowsDirectory(executable)), installRoot))
        {
            throw new IOException();
        }

        string programFiles = Path.GetFullPath(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles));
        // Walks from the executable's folder up to the drive root. A reparse point at any level is
        // rejected; folders at or below Program Files must also be protected, while folders above
        // it are not ACL-checked.
        for (var current = new DirectoryInfo(Path.GetDirectoryName(executable)!); current != null; current = current.Parent!)
        {
            if ((current.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new IOException();
            }
            if (SamePath(current.FullName, programFiles) || IsDescendant(current.FullName, programFiles))
            {
                ValidateProtectedEntry(current);
            }
        }

        // Depth-first walk of the whole version folder. Each file and subfolder must be protected,
        // and more than 4096 entries in total throws; subfolders that are reparse points are
        // rejected before they are pushed.
        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(Path.GetDirectoryName(executable)!));
        int entries = 0;
        while (pending.Count > 0)
        {
            foreach (FileSystemInfo item in pending.Pop().EnumerateFileSystemInfos())
            {
                if (++entries > 4096)
                {
                    throw new IOException();
                }
                ValidateProtectedEntry(item);
                if (item is DirectoryInfo directory)
                {
                    pending.Push(directory);
                }
            }
        }
        if (!File.Exists(executable) ||
            !File.Exists(Path.Combine(Path.GetDirectoryName(executable)!, "Valledor.Connect.dll")) ||
            !File.Exists(Path.Combine(Path.GetDirectoryName(executable)!, "coreclr.dll")))
        {
            throw new IOException();
        }
    }

    /// <summary>
    /// Rejects reparse points, an owner outside Trusted, and any allow rule that gives another SID
    /// write, delete, permission or ownership rights on the entry itself.
    /// </summary>
    private static void ValidateProtectedEntry(FileSystemInfo item)
    {
        const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
        const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
        if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
        {
            throw new IOException();
        }
        CommonObjectSecurity acl = item is DirectoryInfo directory ? directory.GetAccessControl() : ((FileInfo)item).GetAccessControl();
        var security = new RawSecurityDescriptor(acl.GetSecurityDescriptorBinaryForm(), 0);
        // A missing DACL would give everyone access, so it is rejected, as is any owner that is
        // not one of the three trusted SIDs.
        if (security.DiscretionaryAcl == null || !Trusted(security.Owner?.Value))
        {
            throw new IOException();
        }
        // Both inherited and explicit rules are examined. Deny rules are ignored, and inherit-only
        // rules are skipped because they do not apply to the entry itself.
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType == AccessControlType.Allow &&
                (rule.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
                !Trusted(((SecurityIdentifier)rule.IdentityReference).Value) &&
                (rule.FileSystemRights & (FileSystemRights.WriteData | FileSystemRights.AppendData |
                    FileSystemRights.WriteExtendedAttributes | FileSystemRights.DeleteSubdirectoriesAndFiles |
                    FileSystemRights.WriteAttributes | FileSystemRights.Delete | FileSystemRights.ChangePermissions |
                    FileSystemRights.TakeOwnership | GenericWrite | GenericAll)) != 0)
            {
                throw new IOException();
            }
        }
    }

    /// <summary>
    /// Reads Definition.Principal from a registered task and passes its UserId, LogonType and
    /// RunLevel to ValidatePrincipalIdentity.
    /// </summary>
    private static void ValidatePrincipal(dynamic task)
    {
        // The intermediate COM objects are kept so that finally can release them.
        object? definition = null;
        object? principal = null;
        try
        {
            definition = task.Definition;
            dynamic currentDefinition = definition!;
            principal = currentDefinition.Principal;
            dynamic currentPrincipal = principal!;
            ValidatePrincipalIdentity(
                (string)currentPrincipal.UserId, (int)currentPrincipal.LogonType, (int)currentPrincipal.RunLevel);
        }
        finally
        {
            foreach (object? comObject in new object?[] { principal, definition }.OfType<object>().Distinct(ReferenceEqualityComparer.Instance))
            {
                try
                {
                    if (Marshal.IsComObject(comObject))
                    {
                        Marshal.FinalReleaseComObject(comObject);
                    }
                }
                catch (Exception)
                { }
            }
        }
    }

    /// <summary>
    /// Requires logon type 5 and run level 1, plus a UserId that is either the SYSTEM SID or an
    /// account name that resolves to it. resolveSid replaces the Windows lookup when supplied.
    /// </summary>
    internal static void ValidatePrincipalIdentity(
        string userId, int logonType, int runLevel, Func<string, string>? resolveSid = null)
    {
        const int LogonService = 5;
        const int HighestAvailable = 1;
        // The UserId must be nonempty, at most 256 characters long and free of control characters
        // before any comparison or lookup is made.
        if (logonType != LogonService || runLevel != HighestAvailable || string.IsNullOrEmpty(userId) ||
            userId.Length > 256 || userId.Any(char.IsControl))
        {
            throw new IOException("Не подтверждён системный контекст восстановления.");
        }
        if (userId.Equals(SystemSid, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        // Any other SID is rejected; an account name must resolve to the SYSTEM SID.
        if (userId.StartsWith("S-", StringComparison.OrdinalIgnoreCase) ||
            (resolveSid ?? ResolveWindowsSid).Invoke(userId) != SystemSid)
        {
            throw new IOException("Не подтверждён системный контекст восстановления.");
        }
    }

    /// <summary>
    /// Translate throws for an account that cannot be mapped, and Execute's catch wraps that like
    /// any other failure.
    /// </summary>
    private static string ResolveWindowsSid(string account)
    {
        if (!OperatingSystem.IsWindows())
        {
            throw new PlatformNotSupportedException();
        }
        return ((SecurityIdentifier)new NTAccount(account).Translate(typeof(SecurityIdentifier))).Value;
    }

    /// <summary>
    /// Parses the SDDL the scheduler returns. The owner must be trusted, and every entry must be a
    /// non-callback access-allowed CommonAce for a trusted SID; a deny entry or an object entry
    /// rejects the descriptor.
    /// </summary>
    private static void ValidateTaskSecurity(string sddl)
    {
        var security = new RawSecurityDescriptor(sddl);
        if (security.DiscretionaryAcl == null || !Trusted(security.Owner?.Value))
        {
            throw new IOException();
        }
        AceEnumerator entries = security.DiscretionaryAcl.GetEnumerator();
        while (entries.MoveNext())
        {
            if (entries.Current is not CommonAce ace || ace.IsCallback || ace.AceQualifier != AceQualifier.AccessAllowed ||
                !Trusted(ace.SecurityIdentifier.Value))
            {
                throw new IOException();
            }
        }
    }

    /// <summary>
    /// The three spellings of the local system identity that NormalizeSchedulerDefaults rewrites as
    /// SystemSid; the comparison ignores case.
    /// </summary>
    private static bool IsSystemIdentity(string value) =>
        value.Equals(SystemSid, StringComparison.OrdinalIgnoreCase) ||
        value.Equals("SYSTEM", StringComparison.OrdinalIgnoreCase) ||
        value.Equals(@"NT AUTHORITY\SYSTEM", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Exact, case-sensitive match against the three constants; null is never trusted.
    /// </summary>
    private static bool Trusted(string? sid) => sid is SystemSid or AdministratorsSid or TrustedInstallerSid;
}
