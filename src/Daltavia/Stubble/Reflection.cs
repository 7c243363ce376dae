/*
 * Reflection helpers, written as extension methods, for finding methods and fields by name,
 * writing a value into every compatible member, and starting an InstanceCreation builder. Method
 * and field lookups return null instead of throwing when nothing suitable is found.
 */
using System;
using System.Linq;
using System.Reflection;

namespace Syvidor.Daltavia.Stubble
{
    internal static class Reflection
    {
        static BindingFlags AllPublicInstanceMembers => BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy;
        static BindingFlags AllInstanceMembers => AllPublicInstanceMembers | BindingFlags.NonPublic;

        /// <summary>
        /// Returns null when the method is missing, ambiguous or does not fit the delegate type,
        /// because any exception is swallowed.
        /// </summary>
        public static Action GetMethodDelegateOrDefault(this object target, string methodName) => GetResultOrDefault(() => GetMethodDelegate(target, methodName));
        public static Action<TArg> GetMethodDelegateOrDefault<TArg>(this object target, string methodName) => GetResultOrDefault(() => GetMethodDelegate<TArg>(target, methodName));

        /// <summary>
        /// Null when there is no public instance field of that name or its value is not a TObject.
        /// </summary>
        public static TObject GetPublicFieldOrDefault<TObject>(this object target, string name) where TObject : class => target.GetType().GetField(name, AllPublicInstanceMembers)?.GetValue(target) as TObject;

        /// <summary>
        /// Also searches non-public fields.
        /// </summary>
        public static TObject GetAnyFieldOrDefault<TObject>(this object target, string name) where TObject : class => target.GetType().GetField(name, AllInstanceMembers)?.GetValue(target) as TObject;

        /// <summary>
        /// Writes the value into every instance field and settable, non-indexed property, public or
        /// not, whose type can hold the value's runtime type. A field of type object matches too.
        /// TType plays no part in the match, and value must not be null.
        /// </summary>
        public static void SetAnyFieldOrProperty<TType>(this object target, TType value)
        {
            var type = target.GetType();
            var valueType = value.GetType();
            var bindingFlags = AllInstanceMembers;

            // Fields are written before properties, so an auto-property gets the value both
            // through its backing field and through its setter.
            type.GetFields(bindingFlags).Where((f) => f.FieldType.IsAssignableFrom(valueType)).ToList().ForEach((fieldInfo) => fieldInfo.SetValue(target, value));
            type.GetProperties(bindingFlags).Where((p) => p.CanWrite && p.GetIndexParameters().Length == 0 && p.PropertyType.IsAssignableFrom(valueType)).ToList().ForEach((propertyInfo) => propertyInfo.SetValue(target, value));
        }

        public static InstanceCreation<TReturnType> CreateInstanceOf<TReturnType>() => new InstanceCreation<TReturnType>();

        /// <summary>
        /// Only public methods are found; CreateDelegate throws when the signature does not fit,
        /// which the caller turns into null.
        /// </summary>
        private static Action GetMethodDelegate(object target, string methodName) => target.GetType().GetMethod(methodName)?.CreateDelegate(typeof(Action), target) as Action;
        private static Action<TArg> GetMethodDelegate<TArg>(object target, string methodName) => target.GetType().GetMethod(methodName, new [] { typeof(TArg)})?.CreateDelegate(typeof(Action<TArg>), target) as Action<TArg>;

        /// <summary>
        /// Catches every exception type and returns null.
        /// </summary>
        private static TResult GetResultOrDefault<TResult>(Func<TResult> func) where TResult : class
        {
            try
            {
                return func();
            }
            catch
            {
                return default(TResult);
            }
        }
    }
}
