using System;

// ReSharper disable CheckNamespace

namespace Entities.Annotations
{

    /// <summary>
    /// Indicates that the value of the marked element could be <c>null</c> sometimes,
    /// so the check for <c>null</c> is necessary before its usage.
    /// </summary>
    /// <example><code>
    /// [CanBeNull] public object Test() { return null; }
    /// public void UseTest() {
    ///   var p = Test();
    ///   if (p != null) {
    ///     var s = p.ToString(); // Warning: Possible 'System.NullReferenceException'
    ///   }
    /// }
    /// </code></example>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
      AttributeTargets.Field | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public sealed class CanBeNullAttribute : Attribute { }

    /// <summary>
    /// Indicates that the value of the marked element could <b>never</b> be <c>null</c>.
    /// </summary>
    /// <example><code>
    /// [NotNull] public object Foo() {
    ///   return null; // Warning: Possible 'null' assignment
    /// }
    /// </code></example>
    [AttributeUsage(AttributeTargets.Method | AttributeTargets.Parameter | AttributeTargets.Property |
      AttributeTargets.Field | AttributeTargets.Delegate, AllowMultiple = false, Inherited = true)]
    public sealed class NotNullAttribute : Attribute { }


    /// <summary>
    /// Indicates that the method contains a parameter named <c>format</c> which is expected
    /// to be in a <see cref="M:System.String.Format(System.IFormatProvider,System.String,System.Object[])">composite format</see> form;
    /// </summary>
    /// <remarks>
    /// Use this annotation to prevent issues with wrong string format strings produced by
    /// invalid parameter indexes or mismatch of composite parameters count.
    /// </remarks>
    /// <seealso cref="T:System.String"/>
    [AttributeUsage(AttributeTargets.Constructor | AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class StringFormatMethodAttribute : Attribute
    {

        /// <summary>
        /// formatParameterName is the name of the marked method's parameter that holds the
        /// composite format string, for example "format".
        /// </summary>
        public StringFormatMethodAttribute(string formatParameterName)
        {
            FormatParameterName = formatParameterName;
        }

        public string FormatParameterName { get; private set; }
    }


    /// <summary>
    /// Indicates that the function argument should be a string literal and match one
    /// of the parameters of the caller function. For example, <see cref="T:System.ArgumentNullException"/> has this attribute.
    /// </summary>
    /// <remarks>
    /// C# Example:
    /// <code>
    /// static void Foo(string param1, string param2) {
    ///   if (param1 == null)
    ///     throw new ArgumentNullException("par"); // Warning: Cannot resolve symbol
    /// }
    /// </code>
    /// Use this annotation to prevent typos and/or wrong names
    /// in string literals corresponding to method names.
    /// </remarks>
    [AttributeUsage(AttributeTargets.Parameter, AllowMultiple = false, Inherited = true)]
    public sealed class InvokerParameterNameAttribute : Attribute { }


    /// <summary>
    /// Indicates that the marked method raises an object's property changed event.
    /// </summary>
    /// <remarks>
    /// The attribute can be used to prevent redundant warnings in the INotifyPropertyChanged implementation.
    /// </remarks>
    /// <example><code>
    /// protected virtual void OnPropertyChanged([InvokerParameterName]string propertyName) {
    ///   var handler = PropertyChanged;
    ///   if (handler != null) {
    ///     handler(this, new PropertyChangedEventArgs(propertyName));
    ///   }
    /// }
    /// </code></example>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = false, Inherited = true)]
    public sealed class NotifyPropertyChangedInvocatorAttribute : Attribute
    {
        /// <summary>
        /// The parameterless form leaves ParameterName null.
        /// </summary>
        public NotifyPropertyChangedInvocatorAttribute() { }

        /// <summary>
        /// parameterName names the parameter that receives the changed property's name.
        /// </summary>
        public NotifyPropertyChangedInvocatorAttribute(string parameterName)
        {
            ParameterName = parameterName;
        }

        public string ParameterName { get; private set; }
    }


    /// <summary>
    /// Describes a dependency between method input and output.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true, Inherited = true)]
    public sealed class ContractAnnotationAttribute : Attribute
    {
        /// <summary>
        /// Same as the two-argument form with forceFullStates set to false.
        /// </summary>
        public ContractAnnotationAttribute([NotNull] string contract)
          : this(contract, false) { }

        public ContractAnnotationAttribute([NotNull] string contract, bool forceFullStates)
        {
            Contract = contract;
            ForceFullStates = forceFullStates;
        }

        public string Contract { get; private set; }

        public bool ForceFullStates { get; private set; }
    }


    /// <summary>
    /// Marks an element whose strings need localization, or with false, do not need it.
    /// </summary>
    [AttributeUsage(AttributeTargets.All, AllowMultiple = false, Inherited = true)]
    public sealed class LocalizationRequiredAttribute : Attribute
    {
        /// <summary>
        /// The parameterless form sets Required to true.
        /// </summary>
        public LocalizationRequiredAttribute() : this(true) { }
        public LocalizationRequiredAttribute(bool required) { Required = required; }

        public bool Required { get; private set; }
    }
}
