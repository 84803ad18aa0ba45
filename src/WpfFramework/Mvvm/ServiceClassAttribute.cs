/*
 * The service type list and the client type list can each be assigned once, through either the
 * single-type property or the array property. The array getters return a shared empty array when
 * the list is unset. The single-type getters return null when unset and throw when more than one
 * type was given.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace WpfFramework.Mvvm
{
    /// <summary>
    /// Used by view model services to specify the service type(s) to which the attributed class is bound.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    internal class ServiceClassAttribute : Attribute
    {

        private readonly static Type[] emptyTypeArray_ = Array.Empty<Type>();

        private Type[]? serviceTypes_;
        private Type[]? clientTypes_;

        public ServiceClassAttribute() { }

        public ServiceClassAttribute(Type serviceType) { ServiceType = serviceType; }

        public Type? ServiceType
        {
            get => serviceTypes_ == null ? null : serviceTypes_.Length == 1 ? serviceTypes_[0] : throw new InvalidOperationException();
            [param: DisallowNull]
            set => serviceTypes_ = serviceTypes_ == null ? new Type[1] { value } : throw new InvalidOperationException();
        }

        public Type[] ServiceTypes
        {
            get => serviceTypes_ ?? emptyTypeArray_;
            // Arrays must be non-empty. Named arguments are applied after the constructor, so
            // [ServiceClass(typeof(X), ServiceTypes = ...)] throws InvalidOperationException
            // because the constructor has already set the list.
            set => serviceTypes_ = serviceTypes_ == null ? (value.Length > 0 ? value : throw new ArgumentException(nameof(value))) : throw new InvalidOperationException();
        }

        public Type? ClientType
        {
            get => clientTypes_ == null ? null : clientTypes_.Length == 1 ? clientTypes_[0] : throw new InvalidOperationException();
            [param: DisallowNull]
            set => clientTypes_ = clientTypes_ == null ? new Type[1] { value } : throw new InvalidOperationException();
        }

        public Type[] ClientTypes
        {
            get => clientTypes_ ?? emptyTypeArray_;
            set => clientTypes_ = clientTypes_ == null ? (value.Length > 0 ? value : throw new ArgumentException(nameof(value))) : throw new InvalidOperationException();
        }
    }
}
