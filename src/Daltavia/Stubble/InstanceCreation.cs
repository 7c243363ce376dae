/*
 * Fluent builder that creates an object by reflection through Activator.CreateInstance. The type
 * defaults to TReturnType, can be replaced with WithBaseType, and becomes a closed generic when
 * type arguments are given. Each builder method stores its setting and returns the same builder,
 * so settings can be chained in any order before Value is read.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace Syvidor.Daltavia.Stubble
{
    [ComVisible(false)]
    public class InstanceCreation<TReturnType>
    {
        private Type _baseType;
        private object[] _creationArgs = new object[] { };
        private Type[] _typeArguments = new Type[] { };

        /// <summary>
        /// Creates a new instance on every read, matching a constructor to the stored arguments.
        /// The result is cast to TReturnType, so the cast fails if the target type is not
        /// compatible.
        /// </summary>
        public TReturnType Value => (TReturnType)Activator.CreateInstance(TargetType, _creationArgs);

        /// <summary>
        /// For example, base type typeof(Pin&lt;&gt;) with type argument int gives Pin&lt;int&gt;;
        /// with no type arguments the base type is used unchanged.
        /// </summary>
        private Type TargetType => _typeArguments.Any() ? BaseType.MakeGenericType(_typeArguments) : BaseType;
        private Type BaseType => _baseType == null ? typeof(TReturnType) : _baseType;

        public InstanceCreation<TReturnType> WithBaseType(Type baseType)
        {
            _baseType = baseType;

            return this;
        }

        public InstanceCreation<TReturnType> WithBaseType<TBaseType>() => WithBaseType(typeof(TBaseType));

        public InstanceCreation<TReturnType> WithCreationArguments(params object[] arguments)
        {
            // With no arguments the parameterless constructor is used.
            _creationArgs = arguments;

            return this;
        }

        public InstanceCreation<TReturnType> WithGenericTypes(params Type[] typeArguments)
        {
            _typeArguments = typeArguments;

            return this;
        }
    }
}
