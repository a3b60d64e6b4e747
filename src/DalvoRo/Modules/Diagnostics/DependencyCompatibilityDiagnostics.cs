/*
 * Logs the runtime environment, then checks whether a loaded LabFusion updater assembly calls a
 * MelonLogger.Instance.Msg(Color, string) overload that the running MelonLoader does not offer.
 * Report reads loaded assembly versions, and for each assembly whose name matches the updater it
 * opens the file and hands the stream to DependencyMemberInspector, which scans raw metadata
 * member references with a string-based signature decoder. Reflection over MelonLogger's nested
 * Instance type then tells whether the overload exists now; only "referenced but absent" is a
 * warning, and other outcomes are traced. DiagnosticBundleExport separately zips recent
 * diagnostics and the loader log on a worker thread, and only one export runs at a time.
 */
using System.Collections.Immutable;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using MelonLoader;
using MelonLoader.Utils;

namespace DalvoRo.Modules.Diagnostics;

internal static class DependencyCompatibilityDiagnostics
{
    internal static void Report()
    {
        var assemblies = AppDomain.CurrentDomain.GetAssemblies();
        // Takes the first loaded assembly with that simple name, and falls back to "not_loaded"
        // when none matches or it carries no version.
        string Version(string name) => assemblies.FirstOrDefault(a => a.GetName().Name == name)?.GetName().Version?.ToString() ?? "not_loaded";
        DiagnosticLog.Info("Compatibility", "environment", "RUNTIME_ENVIRONMENT", (string)$"mod={typeof(Core).Assembly.GetName().Version} loader={typeof(MelonLogger).Assembly.GetName().Version} fusion={Version("LabFusion")} bonelib={Version("BoneLib")} dotnet={System.Environment.Version} os={System.Runtime.InteropServices.RuntimeInformation.OSDescription} architecture={System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture}");
        foreach (var assembly in assemblies)
        {
            // Underscores are removed and case is ignored, so "LabFusion_Updater" and
            // "labfusionupdater" both match.
            if (!string.Equals((assembly.GetName().Name ?? "").Replace("_", ""), "LabFusionUpdater", System.StringComparison.OrdinalIgnoreCase)) continue;
            try
            {
                string version = assembly.GetName().Version?.ToString() ?? "unknown";
                // Reading the assembly file's metadata finds the reference as written, without
                // resolving or binding it.
                using var stream = File.OpenRead(assembly.Location);
                bool uses = DependencyMemberInspector.ReferencesLegacyColorLogger(stream);
                var instance = typeof(MelonLogger).GetNestedType("Instance", BindingFlags.Public | BindingFlags.NonPublic);
                // The first parameter is compared by full type name, so no Type for
                // System.Drawing.Color has to be resolved; the "== true" turns a missing Instance
                // type (null) into false.
                bool available = instance?.GetMethods(BindingFlags.Instance | BindingFlags.Public).Any(method =>
                {
                    var parameters = method.GetParameters();
                    return method.Name == "Msg" && method.ReturnType == typeof(void) && parameters.Length == 2 &&
                           parameters[0].ParameterType.FullName == "System.Drawing.Color" && parameters[1].ParameterType == typeof(string);
                }) == true;
                // A warning is raised only when the updater references the overload and the loader
                // lacks it.
                if (uses && !available)
                    DiagnosticLog.Warning("Compatibility", "labfusion_updater", "LABFUSION_UPDATER_LOGGER_ABI_MISMATCH", "updater=" + version + " missing=MelonLogger.Instance.Msg(Color,String) scope=external_plugin action=install_an_updater_compatible_with_your_MelonLoader_or_remove_Plugins/LabFusionUpdater.dll_and_update_Fusion_manually impact=updater_preinitialization_can_fail GalriBex_initialization_is_separate");
                else
                    DiagnosticLog.Trace("Compatibility", "labfusion_updater", "LABFUSION_UPDATER_LOGGER_ABI_CHECKED", $"updater={version} legacy_reference={uses} legacy_api_available={available} scope=logger_member_only");
            }
            catch (Exception e)
            {
                // Any failure for one assembly, such as an unreadable file or malformed image,
                // becomes a warning, and the loop moves on to the next assembly.
                DiagnosticLog.Warning("Compatibility", "labfusion_updater", "LABFUSION_UPDATER_INSPECTION_FAILED", "result=compatibility_unknown action=include_loader_and_updater_versions_with_report", e);
            }
        }
    }
}

internal static class DependencyMemberInspector
{
    /// <summary>
    /// Decodes signature types into plain strings: namespace-qualified names, "+" for nested types,
    /// and primitives as PrimitiveTypeCode names such as "Void" or "String". Generic arguments,
    /// modifiers and pinning are dropped, since only the shape of the Msg signature is compared.
    /// </summary>
    sealed class TypeNames : ISignatureTypeProvider<string, object?>, IConstructedTypeProvider<string>, ISZArrayTypeProvider<string>, ISimpleTypeProvider<string>
    {
        public string GetArrayType(string element, ArrayShape shape) => element + "[]";
        public string GetByReferenceType(string element) => element + "&";
        public string GetFunctionPointerType(MethodSignature<string> signature) => "fnptr";
        public string GetGenericInstantiation(string generic, ImmutableArray<string> arguments) => generic;
        public string GetGenericMethodParameter(object? context, int index) => "!!" + index;
        public string GetGenericTypeParameter(object? context, int index) => "!" + index;
        public string GetModifiedType(string modifier, string type, bool required) => type;
        public string GetPinnedType(string element) => element;
        public string GetPointerType(string element) => element + "*";
        public string GetPrimitiveType(PrimitiveTypeCode type) => type.ToString();
        public string GetSZArrayType(string element) => element + "[]";
        public string GetTypeFromDefinition(MetadataReader reader, TypeDefinitionHandle handle, byte kind)
        {
            var definition = reader.GetTypeDefinition(handle);
            return reader.GetString(definition.Namespace) + "." + reader.GetString(definition.Name);
        }
        public string GetTypeFromReference(MetadataReader reader, TypeReferenceHandle handle, byte kind)
        {
            var reference = reader.GetTypeReference(handle);
            // A nested type reference has a TypeReference as its resolution scope, so the method
            // recurses to build "Outer+Inner"; for example, Instance nested in MelonLogger yields
            // "MelonLoader.MelonLogger+Instance".
            return reference.ResolutionScope.Kind == HandleKind.TypeReference
                ? GetTypeFromReference(reader, (TypeReferenceHandle)reference.ResolutionScope, kind) + "+" + reader.GetString(reference.Name)
                : reader.GetString(reference.Namespace) + "." + reader.GetString(reference.Name);
        }
        public string GetTypeFromSpecification(MetadataReader reader, object? context, TypeSpecificationHandle handle, byte kind)
            => reader.GetTypeSpecification(handle).DecodeSignature(this, context);
    }

    /// <summary>
    /// Returns true at the first member reference that is named Msg on MelonLogger+Instance and is
    /// an instance method returning void with parameters (System.Drawing.Color, String); returns
    /// false when the image has no metadata or nothing matches.
    /// </summary>
    internal static bool ReferencesLegacyColorLogger(Stream stream)
    {
        // LeaveOpen leaves disposal of the stream to the caller's using.
        using var pe = new PEReader(stream, System.Reflection.PortableExecutable.PEStreamOptions.LeaveOpen);
        if (!pe.HasMetadata) return false;
        var metadata = pe.GetMetadataReader();
        var names = new TypeNames();
        foreach (var handle in metadata.MemberReferences)
        {
            var member = metadata.GetMemberReference(handle);
            if (metadata.GetString(member.Name) != "Msg") continue;
            // Only parents that are TypeReferences qualify, so a Msg reached through a
            // TypeDefinition or TypeSpecification parent is not matched.
            if (member.Parent.Kind != HandleKind.TypeReference ||
                names.GetTypeFromReference(metadata, (TypeReferenceHandle)member.Parent, 0) != "MelonLoader.MelonLogger+Instance") continue;
            if (member.GetKind() != MemberReferenceKind.Method) continue;
            var signature = member.DecodeMethodSignature(names, null);
            // Primitive types decode through PrimitiveTypeCode.ToString, which is why "Void" and
            // "String" are compared rather than full names.
            if (!signature.Header.IsInstance || signature.ReturnType != "Void" || signature.ParameterTypes.Length != 2) continue;
            if (signature.ParameterTypes[0] == "System.Drawing.Color" && signature.ParameterTypes[1] == "String") return true;
        }
        return false;
    }
}

internal static class DiagnosticBundleExport
{
    /// <summary>
    /// Status text is written by the worker thread and read through Status from other threads,
    /// hence the Volatile accesses.
    /// </summary>
    static string _status = "Save recent diagnostics to a local ZIP";
    /// <summary>
    /// The field holds 1 while an export runs and 0 otherwise.
    /// </summary>
    static int _busy;
    internal static string Status => Volatile.Read(ref _status);

    internal static void Request()
    {
        // Only the caller that flips 0 to 1 proceeds; a request made during an export returns at
        // once and leaves the status unchanged.
        if (Interlocked.CompareExchange(ref _busy, 1, 0) != 0) return;
        // Telemetry values are captured on the calling thread, so the worker uses the values from
        // the moment of the request.
        string source = DiagnosticsTelemetry.DirectoryPath, scene = DiagnosticsTelemetry.SceneName, session = DiagnosticsTelemetry.SessionId;
        string version = typeof(DiagnosticBundleExport).Assembly.GetName().Version?.ToString() ?? "unknown";
        // The loader log is looked for at MelonLoader/Latest.log under the parent of UserData; a
        // null parent makes Path.Combine throw inside the try, which ends in an "Export failed"
        // status.
        string? gameDir = Path.GetDirectoryName(MelonEnvironment.UserDataDirectory);
        string output = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "BugBundles");
        Volatile.Write(ref _status, "Saving bug bundle...");
        Task.Run(() =>
        {
            try
            {
                string zip = DiagnosticBundleWriter.Create(source, Path.Combine(gameDir!, "MelonLoader", "Latest.log"), output, version, scene, session);
                MelonLogger.Msg("[Diagnostics] Bug bundle saved: " + zip);
                Volatile.Write(ref _status, "ZIP saved in UserData/GalriBex/BugBundles");
            }
            catch (Exception e) { Volatile.Write(ref _status, "Export failed: " + e.Message); }
            finally { Interlocked.Exchange(ref _busy, 0); }
        });
    }
}
