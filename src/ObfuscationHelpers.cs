using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;

internal sealed class ObfuscatedStrings
{
    private delegate string StringDecoder(int key);

    private sealed class StringTable
    {
        private static readonly StringDecoder decoder;

        public static readonly StringTable Instance;

        private Dictionary<int, string> strings;

        static StringTable()
        {
            // This must be assigned before Instance is created, because the constructor calls
            // decoder(0) to get the resource name.
            decoder = new StringDecoder(ObfuscatedStrings.Decode);
            Instance = new StringTable();
        }

        private StringTable()
        {
            // Nothing is said here about what ynglf does with the stream; only its result is read
            // below.
            MemoryStream stream = wxeca.ynglf(typeof(StringTable).GetTypeInfo().Assembly.GetManifestResourceStream(decoder(0)));
            strings = new Dictionary<int, string>();
            long length = stream.Length;
            BinaryReader reader = new BinaryReader(stream);
            while (stream.Position < length)
            {
                // Each key comes from the stream position of the string's length prefix: position
                // 0 gives (0 + 71) ^ 38098 = 38037. Two equal keys would make Add throw.
                strings.Add(((int)stream.Position + 71) ^ 38098, reader.ReadString());
            }
        }

        public string Get(int key)
        {
            // An unknown key throws KeyNotFoundException; there is no fallback.
            return strings[key];
        }
    }

    public static string Get(int key)
    {
        return StringTable.Instance.Get(key);
    }

    /// <summary>
    /// Each char is XORed with (101 ^ key), from the last index down to the first.
    /// </summary>
    public static string Decode(int key)
    {
        char[] chars = "".ToCharArray();
        int index = chars.Length;
        while (--index >= 0)
        {
            chars[index] ^= (char)(101 ^ key);
        }
        return new string(chars);
    }
}
/// <summary>
/// Fills static delegate fields at run time from metadata tokens that have been XORed with the keys
/// below.
/// </summary>
internal class DelegateProxies
{
    private const int TypeTokenKey = 257087427;

    private const int MethodTokenKey = 247307321;

    private const int ConstructorTokenKey = 1177502276;

    private const int FieldTokenKey = 882517018;

    /// <summary>
    /// Every token is resolved against this module only.
    /// </summary>
    private static ModuleHandle module;

    static DelegateProxies()
    {
        module = typeof(DelegateProxies).Assembly.ManifestModule.ModuleHandle;
    }

    public static void CreateMethodProxy(int typeToken, int methodToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeTokenKey);
        RuntimeMethodHandle methodHandle = module.ResolveMethodHandle(methodToken ^ MethodTokenKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldTokenKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        MethodInfo method = (MethodInfo)MethodBase.GetMethodFromHandle(methodHandle);
        BindMethod(field, delegateType, method);
    }

    /// <summary>
    /// contextToken names a type whose generic context is used to resolve a method on a generic
    /// type.
    /// </summary>
    public static void CreateMethodProxy(int typeToken, int methodToken, int contextToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeTokenKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldTokenKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        MethodInfo method = (MethodInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(methodToken ^ MethodTokenKey), module.ResolveTypeHandle(contextToken ^ TypeTokenKey));
        BindMethod(field, delegateType, method);
    }

    public static void CreateConstructorProxy(int typeToken, int constructorToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeTokenKey);
        RuntimeMethodHandle constructorHandle = module.ResolveMethodHandle(constructorToken ^ ConstructorTokenKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldTokenKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        ConstructorInfo constructor = (ConstructorInfo)MethodBase.GetMethodFromHandle(constructorHandle);
        BindConstructor(field, delegateType, constructor);
    }

    public static void CreateConstructorProxy(int typeToken, int constructorToken, int contextToken, int fieldToken)
    {
        RuntimeTypeHandle typeHandle = module.ResolveTypeHandle(typeToken ^ TypeTokenKey);
        FieldInfo field = FieldInfo.GetFieldFromHandle(module.ResolveFieldHandle(fieldToken ^ FieldTokenKey));
        Type delegateType = Type.GetTypeFromHandle(typeHandle);
        ConstructorInfo constructor = (ConstructorInfo)MethodBase.GetMethodFromHandle(module.ResolveMethodHandle(constructorToken ^ ConstructorTokenKey), module.ResolveTypeHandle(contextToken ^ TypeTokenKey));
        BindConstructor(field, delegateType, constructor);
    }

    private static void BindMethod(FieldInfo field, Type delegateType, MethodInfo method)
    {
        // Static methods need no wrapper and bind directly to the field's own type. The instance
        // path binds to delegateType instead.
        if (method.IsStatic)
        {
            field.SetValue(null, Delegate.CreateDelegate(field.FieldType, method));
            return;
        }
        ParameterInfo[] parameters = method.GetParameters();
        int count = parameters.Length + 1;
        Type[] parameterTypes = new Type[count];
        // The receiver is passed by reference for value types, so the call runs on the caller's
        // instance rather than a boxed copy.
        parameterTypes[0] = method.DeclaringType.IsValueType ? method.DeclaringType.MakeByRefType() : typeof(object);
        for (int i = 1; i < count; i++)
        {
            parameterTypes[i] = parameters[i - 1].ParameterType;
        }
        // Owning the method by delegateType with skipVisibility lets the stub call members that
        // are not public.
        DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, method.ReturnType, parameterTypes, delegateType, skipVisibility: true);
        ILGenerator generator = dynamicMethod.GetILGenerator();
        generator.Emit(OpCodes.Ldarg_0);
        EmitLoadArguments(generator, 1, count);
        // Callvirt or Call is chosen from the field's assembly visibility, not from the target
        // method.
        generator.Emit(field.IsAssembly ? OpCodes.Callvirt : OpCodes.Call, method);
        generator.Emit(OpCodes.Ret);
        Delegate value = dynamicMethod.CreateDelegate(delegateType);
        field.SetValue(null, value);
    }

    private static void BindConstructor(FieldInfo field, Type delegateType, ConstructorInfo constructor)
    {
        ParameterInfo[] parameters = constructor.GetParameters();
        int count = parameters.Length;
        Type[] parameterTypes = new Type[count];
        for (int i = 0; i < count; i++)
        {
            parameterTypes[i] = parameters[i].ParameterType;
        }
        // The stub returns the new instance, so its return type is the constructor's declaring
        // type.
        DynamicMethod dynamicMethod = new DynamicMethod(string.Empty, constructor.DeclaringType, parameterTypes, delegateType, skipVisibility: true);
        ILGenerator generator = dynamicMethod.GetILGenerator();
        EmitLoadArguments(generator, 0, count);
        generator.Emit(OpCodes.Newobj, constructor);
        generator.Emit(OpCodes.Ret);
        Delegate value = dynamicMethod.CreateDelegate(delegateType);
        field.SetValue(null, value);
    }

    /// <summary>
    /// Loads the arguments with indices start up to end - 1, in order. Ldarg_S takes a one-byte
    /// index, so this covers up to 255.
    /// </summary>
    private static void EmitLoadArguments(ILGenerator generator, int start, int end)
    {
        for (int i = start; i < end; i++)
        {
            switch (i)
            {
                case 0:
                    generator.Emit(OpCodes.Ldarg_0);
                    break;
                case 1:
                    generator.Emit(OpCodes.Ldarg_1);
                    break;
                case 2:
                    generator.Emit(OpCodes.Ldarg_2);
                    break;
                case 3:
                    generator.Emit(OpCodes.Ldarg_3);
                    break;
                default:
                    generator.Emit(OpCodes.Ldarg_S, (byte)i);
                    break;
            }
        }
    }
}
