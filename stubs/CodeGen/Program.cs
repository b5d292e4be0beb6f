// Stand-in for FishNet's code generator: rewrites a built game assembly so that each call of a [ServerRpc], [ObserversRpc], [Replicate] or [Reconcile] method enters FishNet.Object.NetworkRouting, which runs the original body where FishNet would.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;

internal static class Program
{
    private const string LogicSuffix = "___Logic";
    private static readonly string[] Routed = { "ServerRpcAttribute", "ObserversRpcAttribute", "ReplicateAttribute", "ReconcileAttribute" };

    private static int Main(string[] args)
    {
        string path = args[0];
        string pdb = Path.ChangeExtension(path, ".pdb");
        bool symbols = File.Exists(pdb);
        // The game's references (the stand-ins, packages) are found in the folders given after the assembly.
        var resolver = new DefaultAssemblyResolver();
        foreach (string folder in args.Skip(1)) resolver.AddSearchDirectory(folder);
        var reading = new ReaderParameters { AssemblyResolver = resolver, ReadSymbols = symbols };
        if (symbols) reading.SymbolStream = new MemoryStream(File.ReadAllBytes(pdb));
        using ModuleDefinition module = ModuleDefinition.ReadModule(new MemoryStream(File.ReadAllBytes(path)), reading);

        List<TypeDefinition> types = module.GetTypes().ToList();
        // Already rewritten (the compile step was up to date): leave the file as it is.
        if (types.SelectMany(t => t.Methods).Any(m => m.Name.EndsWith(LogicSuffix))) return 0;

        AssemblyNameReference stubs = module.AssemblyReferences.FirstOrDefault(a => a.Name == "Stubs");
        if (stubs == null) return 0;
        IMetadataScope corlib = module.TypeSystem.CoreLibrary;
        var methodBase = new TypeReference("System.Reflection", "MethodBase", module, corlib);
        var getMethod = new MethodReference("GetMethodFromHandle", methodBase, methodBase);
        getMethod.Parameters.Add(new ParameterDefinition(new TypeReference("System", "RuntimeMethodHandle", module, corlib, true)));
        var route = new MethodReference("Call", module.TypeSystem.Void, new TypeReference("FishNet.Object", "NetworkRouting", module, stubs));
        route.Parameters.Add(new ParameterDefinition(new TypeReference("FishNet.Object", "NetworkBehaviour", module, stubs)));
        route.Parameters.Add(new ParameterDefinition(methodBase));
        route.Parameters.Add(new ParameterDefinition(new ArrayType(module.TypeSystem.Object)));

        // Each marked method keeps its body (and its debug information) under a new name; a method of the old name and
        // signature takes its place and hands the call to the network layer.
        var replaced = new Dictionary<MethodDefinition, MethodDefinition>();
        foreach (TypeDefinition type in types)
        {
            foreach (MethodDefinition logic in type.Methods.ToList())
            {
                if (!logic.HasBody || logic.IsStatic || logic.ReturnType.MetadataType != MetadataType.Void) continue;
                if (!logic.CustomAttributes.Any(a => a.AttributeType.Namespace == "FishNet.Object" && Routed.Contains(a.AttributeType.Name))) continue;
                if (logic.IsVirtual || logic.HasGenericParameters || logic.Parameters.Any(p => p.ParameterType.IsByReference))
                    throw new InvalidOperationException($"{type.FullName}.{logic.Name}: a network method here is not virtual or generic and takes no ref or out parameters.");

                var entry = new MethodDefinition(logic.Name, logic.Attributes, logic.ReturnType);
                foreach (ParameterDefinition p in logic.Parameters)
                {
                    var copy = new ParameterDefinition(p.Name, p.Attributes, p.ParameterType);
                    if (p.HasConstant) copy.Constant = p.Constant;
                    entry.Parameters.Add(copy);
                }
                logic.Name += LogicSuffix;
                logic.Attributes = (logic.Attributes & ~MethodAttributes.MemberAccessMask) | MethodAttributes.Private;

                ILProcessor il = entry.Body.GetILProcessor();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldtoken, logic);
                il.Emit(OpCodes.Call, getMethod);
                il.Emit(OpCodes.Ldc_I4, entry.Parameters.Count);
                il.Emit(OpCodes.Newarr, module.TypeSystem.Object);
                foreach (ParameterDefinition p in entry.Parameters)
                {
                    il.Emit(OpCodes.Dup);
                    il.Emit(OpCodes.Ldc_I4, p.Index);
                    il.Emit(OpCodes.Ldarg, p);
                    if (p.ParameterType.IsValueType || p.ParameterType.IsGenericParameter) il.Emit(OpCodes.Box, p.ParameterType);
                    il.Emit(OpCodes.Stelem_Ref);
                }
                il.Emit(OpCodes.Call, route);
                il.Emit(OpCodes.Ret);
                type.Methods.Add(entry);
                replaced[logic] = entry;
            }
        }
        if (replaced.Count == 0) return 0;

        // The game's own calls (and delegates) now reach the new methods.
        foreach (TypeDefinition type in types)
            foreach (MethodDefinition method in type.Methods)
                if (method.HasBody)
                    foreach (Instruction ins in method.Body.Instructions)
                        if (ins.Operand is MethodDefinition target && replaced.TryGetValue(target, out MethodDefinition entry) && method != entry)
                            ins.Operand = entry;

        module.Write(path, new WriterParameters { WriteSymbols = symbols });
        Console.WriteLine($"FishNet code generator: {replaced.Count} network methods routed in {Path.GetFileName(path)}.");
        return 0;
    }
}
