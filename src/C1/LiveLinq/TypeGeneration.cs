using System;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;

namespace C1.LiveLinq
{
    /// <summary>
    /// This can be used from non-generated code to ensure that
    /// we only load the code generation stuff when we actually need it.
    /// </summary>
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    public class TypeGeneration
    {
        /// <summary>
        /// Used as the name of both the assembly and the module.
        /// </summary>
        const string DynamicAssemblyName = "LiveLinqDynamicCode";

        /// <summary>
        /// Created once per AppDomain, when this type is first used. Run access keeps the assembly
        /// in memory only.
        /// </summary>
        static AssemblyBuilder _asm = AppDomain.CurrentDomain.DefineDynamicAssembly(
                new AssemblyName(DynamicAssemblyName),
                AssemblyBuilderAccess.Run);

        /// <summary>
        /// All generated types share this single module.
        /// </summary>
        static ModuleBuilder _module = _asm.DefineDynamicModule(DynamicAssemblyName);
        /// <summary>
        /// Access to the dynamic module.
        /// </summary>
        public static ModuleBuilder Module
        {
            get { return _module; }
        }
    }
}
