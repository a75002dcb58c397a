/*
 * Edits the game module in memory: one static class gains, per hook, a public delegate field typed
 * as System.Action or System.Func over the hooked values, and a static Call helper whose body
 * either invokes that delegate or runs a fallback. Redirect points existing calls to a given
 * method at such a helper, and Prepend plants a helper call before a method's first instruction.
 * Both build their helper through Hook. Both expand short branch forms before editing and shrink
 * them afterwards, so added instructions cannot push a branch out of short range. Patch finds
 * every target by type and method name and wires nine hooks into the same class.
 */
namespace RaftResourceMultiplier;

using System.Collections.Generic;
using System.Linq;
using Mono.Cecil;
using Mono.Cecil.Cil;
using Mono.Cecil.Rocks;

/// <summary>
/// BepInEx preloader patcher: adds GameCallbacks, whose delegate fields the plug-in fills, to the
/// game's assembly and makes the game call them; while a field is null the game does what it did.
/// </summary>
public static class Patcher
{
    /// <summary>
    /// The host reads this to decide which assemblies it hands to Patch, so only that file is
    /// rewritten.
    /// </summary>
    public static IEnumerable<string> TargetDLLs { get; } = new[] { "Assembly-CSharp.dll" };

    public static void Patch(AssemblyDefinition assembly)
    {
        ModuleDefinition module = assembly.MainModule;
        TypeSystem types = module.TypeSystem;
        // Public, abstract and sealed with Object as the base is how IL spells a static class, so
        // nothing can create or derive from it.
        TypeDefinition callbacks = new TypeDefinition("RaftResourceMultiplier", "GameCallbacks",
            TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed, types.Object);
        module.Types.Add(callbacks);

        // Adds the field and its helper, which reads it once and, while it is null, makes the original
        // call, returns the count unchanged, or answers true.
        MethodDefinition Hook(string name, TypeReference result, MethodReference original, TypeReference[] parameters)
        {
            bool func = result.MetadataType != MetadataType.Void;
            // A Func carries its result type as its last generic argument, after the parameter
            // types.
            TypeReference[] arguments = func ? parameters.Append(result).ToArray() : parameters;
            // Generic type names carry their arity after a backtick, so four parameters plus an
            // int result name System.Func`5; with no parameters and no result the plain,
            // non-generic System.Action is used.
            TypeReference open = new TypeReference("System", arguments.Length == 0 ? "Action" : (func ? "Func`" : "Action`") + arguments.Length, module, types.CoreLibrary);
            GenericInstanceType instance = new GenericInstanceType(open);
            foreach (TypeReference argument in arguments)
            {
                // Each argument also gets an open generic parameter, so the open type's arity
                // matches the instance and Invoke can be typed by those parameters.
                open.GenericParameters.Add(new GenericParameter(open));
                instance.GenericArguments.Add(argument);
            }
            FieldDefinition field = new FieldDefinition(name, FieldAttributes.Public | FieldAttributes.Static, arguments.Length == 0 ? open : instance);
            // Invoke is referenced on the generic instance but typed by the open parameters (the
            // last one for a Func's result), as member references on generic types require;
            // HasThis because Invoke is an instance method.
            MethodReference invoke = new MethodReference("Invoke", func ? open.GenericParameters.Last() : types.Void, field.FieldType) { HasThis = true };
            MethodDefinition helper = new MethodDefinition("Call" + name, MethodAttributes.Public | MethodAttributes.Static, result);
            callbacks.Fields.Add(field);
            callbacks.Methods.Add(helper);
            foreach (TypeReference type in parameters) helper.Parameters.Add(new ParameterDefinition(type));
            // Only the first parameters.Length generic parameters are Invoke's parameters, because
            // a Func's last one is its result.
            foreach (GenericParameter type in open.GenericParameters.Take(parameters.Length)) invoke.Parameters.Add(new ParameterDefinition(type));

            ILProcessor il = helper.Body.GetILProcessor();
            // Emits one ldarg for each of the first count helper parameters, in order.
            void Load(int count) => helper.Parameters.Take(count).ToList().ForEach(parameter => il.Emit(OpCodes.Ldarg, parameter));
            // Branch target for the non-null case; it is appended after the fallback's ret.
            Instruction call = il.Create(OpCodes.Nop);
            il.Emit(OpCodes.Ldsfld, field);
            // When the field is set, the duplicate stays on the stack as Invoke's target; when it
            // is null, brtrue falls through and the duplicate is popped.
            il.Emit(OpCodes.Dup);
            il.Emit(OpCodes.Brtrue, call);
            il.Emit(OpCodes.Pop);
            // The fallback calls the original with the receiver and the original's own arguments
            // only, leaving a trailing item parameter unloaded. Without an original, a bool helper
            // answers true and a value helper returns its first parameter unchanged.
            if (original != null) { Load(original.Parameters.Count + 1); il.Emit(OpCodes.Callvirt, original); }
            else if (func) il.Emit(result.MetadataType == MetadataType.Boolean ? OpCodes.Ldc_I4_1 : OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ret);
            il.Append(call);
            // Invoke gets every helper parameter, the item included.
            Load(parameters.Length);
            il.Emit(OpCodes.Callvirt, invoke);
            il.Emit(OpCodes.Ret);
            return helper;
        }

        // Each call to the original goes through the hook. With the item handed on, the call itself
        // turns into loading it, so branches that join at the call still reach that load.
        void Redirect(MethodDefinition method, string name, MethodDefinition original, bool handItem)
        {
            // The hook takes the receiver first, then the original's parameters, which is exactly
            // the stack that a call to the original leaves, so the call can be swapped in place.
            IEnumerable<TypeReference> parameters = original.Parameters.Select(p => p.ParameterType).Prepend(original.DeclaringType);
            // With the item handed on, the method's first parameter type is appended. For example,
            // a two-parameter AddItem that returns an int gets a Func`5 of the inventory, both
            // arguments, the item and the result.
            MethodDefinition hook = Hook(name, original.ReturnType, original, (handItem ? parameters.Append(method.Parameters[0].ParameterType) : parameters).ToArray());
            // Long forms first, because the inserted call lengthens the body and could put a short
            // branch out of range; OptimizeMacros shrinks the forms again and recomputes offsets.
            method.Body.SimplifyMacros();
            // Matching by full name catches both call and callvirt to that overload. ToList copies
            // the matches, because InsertAfter changes the collection being walked.
            foreach (Instruction instruction in method.Body.Instructions.Where(i => i.Operand is MethodReference m && m.FullName == original.FullName).ToList())
            {
                // ldarg.1 is the method's first declared parameter (0 is this), whose type was
                // appended above; a plain call fits because the hook is static.
                instruction.OpCode = handItem ? OpCodes.Ldarg_1 : OpCodes.Call;
                instruction.Operand = handItem ? null : hook;
                if (handItem) method.Body.GetILProcessor().InsertAfter(instruction, Instruction.Create(OpCodes.Call, hook));
            }
            method.Body.OptimizeMacros();
        }

        // The method calls the hook first with the given arguments (0 is this). A count it returns
        // replaces the first argument; false returns at once.
        void Prepend(MethodDefinition method, string name, TypeReference result, params int[] arguments)
        {
            // Index 0 maps to the body's this parameter and any other index i to declared
            // parameter i-1, so ScaleSpawn's 1, 0 passes the first argument and then the instance.
            ParameterDefinition[] parameters = arguments.Select(i => i == 0 ? method.Body.ThisParameter : method.Parameters[i - 1]).ToArray();
            MethodDefinition hook = Hook(name, result, null, parameters.Select(parameter => parameter.ParameterType).ToArray());
            ILProcessor il = method.Body.GetILProcessor();
            method.Body.SimplifyMacros();
            // Kept before inserting: the new code goes ahead of it, branches that already target
            // it still do so and skip the hook, and a true answer resumes there.
            Instruction first = method.Body.Instructions[0];
            List<Instruction> code = parameters.Select(parameter => il.Create(OpCodes.Ldarg, parameter)).Append(il.Create(OpCodes.Call, hook)).ToList();
            // Storing into the first declared parameter assumes that parameter is an int. For
            // example, SpawnWave(4) with a helper returning 8 runs as SpawnWave(8), and with the
            // field null the helper returns 4 and nothing changes.
            if (result.MetadataType == MetadataType.Int32) code.Add(il.Create(OpCodes.Starg, method.Parameters[0]));
            // A false answer reaches ret with an empty stack, which suits only a method returning
            // void.
            if (result.MetadataType == MetadataType.Boolean) code.AddRange(new[] { il.Create(OpCodes.Brtrue, first), il.Create(OpCodes.Ret) });
            // Inserting each instruction before the same one keeps the list's order.
            code.ForEach(instruction => il.InsertBefore(first, instruction));
            method.Body.OptimizeMacros();
        }

        // First throws when no method has that name, and a missing type leaves GetType null, so a
        // renamed target stops the patch with an exception. Among overloads, the first with that
        // name is taken.
        MethodDefinition Method(string type, string name) => module.GetType(type).Methods.First(m => m.Name == name);
        MethodDefinition pickup = Method("Pickup", "PickupItem");
        MethodDefinition[] addItem = module.GetType("PlayerInventory").Methods.Where(m => m.Name == "AddItem").ToArray();
        // The overload whose first parameter is a string; the remaining overload is used for
        // PickupInstance.
        MethodDefinition addNamed = addItem.First(m => m.Parameters[0].ParameterType.MetadataType == MetadataType.String);

        // Both pickup redirects hand the item on, so a callback can tell which pickup gave the
        // amount; the tree's calls get no item.
        Redirect(pickup, "PickupNamed", addNamed, true);
        Redirect(pickup, "PickupInstance", addItem.First(m => m != addNamed), true);
        Redirect(Method("HarvestableTree", "Harvest"), "TreeReward", addNamed, false);
        Prepend(pickup, "PickupEntered", types.Void, 1);
        Prepend(Method("ObjectSpawner_RaftDirection", "SpawnWave"), "ScaleSpawn", types.Int32, 1, 0);
        Prepend(Method("Raft_Network", "SendWorld"), "SendWorld", types.Void, 1);
        Prepend(Method("Raft_Network", "ReceiveWorld"), "WorldReceived", types.Void);
        Prepend(Method("Raft_Network", "ResetSession"), "SessionReset", types.Void);
        // 0, 2, 3, 4 pass this and the second, third and fourth declared parameters, skipping the
        // first.
        Prepend(Method("Raft_Network", "OnDataMessage"), "ReceivePacket", types.Boolean, 0, 2, 3, 4);
    }
}
