/*
 * Provides the support code for the MVVM layer: a test for the WPF binding disconnected-item
 * sentinel, swapping expirable references, attribute-driven service type lookup, and constructor
 * and static-method delegates built from compiled expression trees. Each delegate factory checks a
 * static dictionary first, finds the member by reflection on a miss, compiles a lambda, and caches
 * it; missing members are cached as null. The rest is data holders: a notifying name/value pair, a
 * lazily filled nullable property store, and an object index keyed by type and string.
 * ObservableObject ties these together by raising PropertyChanged only when a stored value really
 * changes, and by reporting when its first observer connects and its last observer leaves.
 */
namespace WpfFramework.Mvvm {
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics;
	using System.Diagnostics.CodeAnalysis;
	using System.Globalization;
	using System.Linq;
	using System.Linq.Expressions;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Windows.Data;
	using Enums = Utilities.Enums;
	using Strings = Utilities.StringTable;
	using ExpirePattern;

	/// <summary>
	/// Every cache here is a private static dictionary, filled on first request and never cleared
	/// by this class, so results last for the life of the process.
	/// </summary>
	internal static class MvvmHelper {
		/// <summary>
		/// Stays null when the reflected field is not found, and then IsDisconnectedItem reports
		/// true for a null argument.
		/// </summary>
		private static readonly object DisconnectedItem;


		static MvvmHelper() {
			// The field is static and non-public, so it is read by reflection with a null target.
			var disconnectedItemField = typeof(BindingExpressionBase).GetField("DisconnectedItem", BindingFlags.Static | BindingFlags.NonPublic);
			if(disconnectedItemField != null) {
				DisconnectedItem = disconnectedItemField.GetValue(null);
			}
		}

		/// <summary>
		/// Retrieve <see cref="BindingExpressionBase">BindingExpressionBase</see>.DisconnectedItem.
		/// This value is normally wrapped as an internal class instance.
		/// </summary>
		public static bool IsDisconnectedItem(this object @object) {
			// Both operands are typed object, so this is a reference comparison against the
			// sentinel instance.
			return @object == DisconnectedItem;
		}

		/* Property Helper Methods */

		public static T SetReference<T>(ref T reference, T @object) where T : class, ISupportExpire {
			// The old object is expired before the swap and is then returned. The new object is
			// not expired. If the same instance is passed in again, it is expired and then stored
			// once more.
			var ret = reference;
			ret?.Expire();
			reference = @object;
			return ret;
		}

		/// <summary>
		/// Performs the same steps as SetReference: expire the old reference, store the new one,
		/// and return the old one.
		/// </summary>
		public static T SetReferenceNullAlternative<T>(ref T reference, T @object) where T : class, ISupportExpire {
			var ret = reference;
			ret?.Expire();
			reference = @object;
			return ret;
		}

		/* Service Lookup */

		private static Dictionary<Guid, Type>? serviceCache_;
		/// <summary>
		/// Filled together with serviceCache_ by BuildServiceCaches. serviceCache_ holds services
		/// registered for all clients, and this dictionary holds those registered for specific
		/// clients, keyed by (service GUID, client GUID).
		/// </summary>
		private static Dictionary<(Guid serviceGUID, Guid clientGUID), Type>? serviceClientCache_;

		/// <summary>
		/// Looks up only services registered for all clients. NullResult.Default throws when there
		/// is no match, and any other value returns null.
		/// </summary>
		public static Type GetServiceType(Type serviceType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			if(serviceCache_ == null) {
				BuildServiceCaches();
				Debug.Assert(serviceCache_ != null);
			}
			// Match for the serviceType
			var key = serviceType.GUID;
			// The lookup is by Type.GUID, not by Type reference, matching how BuildServiceCaches
			// stores its entries.
			if(serviceCache_.TryGetValue(key, out var type)) {
				return type;
			}
			if(nullResult == Enums.NullResult.Default) {
				throw new NotImplementedException("Cannot find Service " + serviceType.Name + " for any client.");
			}
			return null;
		}

		/// <summary>
		/// Uses the client's runtime type, so a derived client is matched by its own GUID and not
		/// by its base class.
		/// </summary>
		public static Type GetServiceType(this object client, Type serviceType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			return GetServiceType(client.GetType(), serviceType, nullResult);
		}

		public static Type GetServiceType(this Type clientType, Type serviceType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			// Checking one cache is enough because BuildServiceCaches assigns both before it
			// scans.
			if(serviceClientCache_ == null) {
				BuildServiceCaches();
				Debug.Assert(serviceClientCache_ != null);
			}
			// Match for a specific client
			var key = (serviceType.GUID, clientType.GUID);
			// Only client-specific entries are searched. A service registered for all clients
			// lives in serviceCache_ alone, so this overload does not find it.
			if(serviceClientCache_.TryGetValue(key, out var type)) {
				return type;
			}
			if(nullResult == Enums.NullResult.Default) {
				throw new NotImplementedException($"Cannot find Service {serviceType.Name} for {clientType.Name}.");
			}
			return null;
		}

		/// <summary>
		/// Scans only the assembly that contains MvvmHelper. Both dictionaries are created before
		/// the scan, so an exception partway through leaves them partly filled, and later lookups
		/// do not rebuild them.
		/// </summary>
		private static void BuildServiceCaches() {
			serviceCache_ = new Dictionary<Guid, Type>();
			serviceClientCache_ = new Dictionary<(Guid serviceGUID, Guid clientGUID), Type>();

			// This only build for the current assembly!
			foreach(var type in Assembly.GetExecutingAssembly().GetTypes()) {
				/* Apply ServiceClass */
				var serviceAttributes = type.GetCustomAttributes(typeof(ServiceClassAttribute), false);
				// The inherit flag is false, so an attribute on a base class does not register a
				// derived class. Only the first attribute found is used.
				if(serviceAttributes.Length > 0) {
					var attribute = (ServiceClassAttribute)serviceAttributes[0];
					var serviceTypes = attribute.ServiceTypes;
					// A class marked with ServiceClassAttribute must name at least one service, or
					// the whole cache build fails.
					if(serviceTypes.Length == 0) {
						throw new InvalidOperationException("BuildServiceCaches(): ServiceTypes is empty for " + type.Name);
					}
					var clientTypes = attribute.ClientTypes;
					// An empty ClientTypes list means the class serves every client, so it goes
					// into the client-independent cache.
					if(clientTypes.Length == 0) {
						// All
						foreach(var serviceType in serviceTypes) {
							// Dictionary.Add throws on a duplicate key, so two classes that both
							// claim the same service for all clients make the build fail.
							serviceCache_.Add(serviceType.GUID, type);
						}
					} else {
						foreach(var clientType in clientTypes) {
							foreach(var serviceType in serviceTypes) {
								// Registers the full cross product. For example, 2 client types
								// and 3 service types add 6 entries.
								serviceClientCache_.Add((serviceType.GUID, clientType.GUID), type);
							}
						}
					}
				}
			}
		}

		/* MethodInfo Acquisition */

		private static string MissingMessageString(Type type, string methodName, Type[] argTypes) {
			// Example: type Foo, method Bar and arguments (Int32, String) give "Missing:
			// Foo.Bar(Int32,String).".
			return string.Format(CultureInfo.InvariantCulture, "Missing: {0}.{1}({2}).", type.Name, methodName, string.Join(",", argTypes.Select(argType => argType.Name)));
		}

		private static string MissingMessageString(Type type, string methodName, Type[] argTypes, Type resultType) {
			// Puts the result type first. Example: "Missing: Boolean Foo.Bar(Int32).".
			return string.Format(CultureInfo.InvariantCulture, "Missing: {0} {1}.{2}({3}).", resultType.Name, type.Name, methodName, string.Join(",", argTypes.Select(argType => argType.Name)));
		}

		private static string MissingCtorMessageString(Type type, Type[] argTypes) {
			// Format item {0} appears twice, so a constructor reads like "Missing:
			// Foo.Foo(Int32).".
			return string.Format(CultureInfo.InvariantCulture, "Missing: {0}.{0}({1}).", type.Name, string.Join(",", argTypes.Select(argType => argType.Name)));
		}

		/// <summary>
		/// Always uses NullResult.Default, so a type without a public parameterless constructor
		/// throws NotImplementedException here.
		/// </summary>
		public static object Construct(this Type classType) {
			var constructor = GetCtor(classType, Enums.NullResult.Default);
			return constructor();
		}

		public static Func<Object> GetCtor(this Type classType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			// Null argument types in the key mark the parameterless constructor.
			var cachKey = (classType, (Type?)null, (Type?)null);
			GetConstructor(cachKey, Type.EmptyTypes, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			// A null ctorInfo means either a cached delegate was found or, under a non-Default
			// nullResult, the constructor is missing; in the missing case untypedCtor is null and
			// so is the returned delegate.
			if(ctorInfo == null) {
				return (Func<object>)untypedCtor!;
			}

			var expr = Expression.New(ctorInfo);
			var lambda = Expression.Lambda(expr);
			var ctor = (Func<object>)lambda.Compile();
			// This line runs only after a cache miss, so the key is not yet present and Add does
			// not throw.
			ctorCache_.Add(cachKey, ctor);
			return ctor;

		}

		public static TClass Construct<TClass>() {
			var constructor = GetCtor<TClass>(Enums.NullResult.Default);
			return constructor();
		}

		public static Func<TClass> GetCtor<TClass>(Enums.NullResult nullResult = Enums.NullResult.Default) {
			var classType = typeof(TClass);
			var cachKey = (classType, (Type?)null, (Type?)null);
			GetConstructor(cachKey, Type.EmptyTypes, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<TClass>)untypedCtor!;
			}

			var expr = Expression.New(ctorInfo);
			var lambda = Expression.Lambda<Func<TClass>>(expr);
			var ctor = lambda.Compile();
			ctorCache_.Add(cachKey, ctor);
			return ctor;

		}

		/// <summary>
		/// Has three outcomes. A cache hit sets untypedCtor and leaves ctorInfo null. A fresh match
		/// sets ctorInfo and leaves untypedCtor null, because the failed TryGetValue cleared it. A
		/// miss caches null and throws or returns both null, depending on nullResult.
		/// </summary>
		private static void GetConstructor((Type classType, Type? arg1Type, Type? arg2Type) cacheKey, Type[] argTypes, out ConstructorInfo? ctorInfo, out object? untypedCtor, Enums.NullResult nullResult) {
			if(ctorCache_.TryGetValue(cacheKey, out untypedCtor)) {
				if(untypedCtor == null && nullResult == Enums.NullResult.Default) {
					throw new NotImplementedException(MissingCtorMessageString(cacheKey.classType, argTypes));
				}
				ctorInfo = null;
				return;
			}

			/* Find it */

			var classType = cacheKey.classType;
			// Only public instance constructors whose parameters fit argTypes are considered.
			ctorInfo = classType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, argTypes, null);
			if(ctorInfo != null) {
				return;
			}

			// The miss is cached as null, so later requests skip reflection: they throw from the
			// cache-hit branch under Default, or return null otherwise.
			ctorCache_.Add(cacheKey, null);
			if(nullResult == Enums.NullResult.Default) {
				throw new NotImplementedException(MissingCtorMessageString(classType, argTypes));
			}
		}

		/// <summary>
		/// The constructor is matched against typeof(T), the static type, not the argument's
		/// runtime type. Construct&lt;object&gt;(s) looks for a ctor(object) even when s is a
		/// string.
		/// </summary>
		public static object Construct<T>(this Type classType, T arg) {
			var constructor = GetCtor<T>(classType, Enums.NullResult.Default);
			return constructor(arg);
		}

		public static Func<T, object> GetCtor<T>(this Type classType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			var argType = typeof(T);
			var cachKey = (classType, argType, (Type?)null);
			GetConstructor(cachKey, new Type[] { argType }, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<T, object>)untypedCtor!;
			}

			// The lambda parameter is typed T and is converted to the constructor's parameter type
			// only when the two differ.
			MakeParameterExpression(ctorInfo, argType, 0, out var paramExp, out var convertedArgExp);

			var callExp = Expression.New(ctorInfo, convertedArgExp);
			var lambda = Expression.Lambda(callExp, paramExp);
			var ctor = (Func<T, object>)lambda.Compile();
			ctorCache_.Add(cachKey, ctor);
			return ctor;

		}

		public static TClass Construct<T, TClass>(T arg) {
			var constructor = GetCtor<T, TClass>(Enums.NullResult.Default);
			return constructor(arg);
		}

		public static Func<T, TClass> GetCtor<T, TClass>(Enums.NullResult nullResult = Enums.NullResult.Default) {
			var classType = typeof(TClass);
			var argType = typeof(T);
			var cachKey = (classType, argType, (Type?)null);
			GetConstructor(cachKey, new Type[] { argType }, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<T, TClass>)untypedCtor!;
			}

			MakeParameterExpression(ctorInfo, argType, 0, out var paramExp, out var convertedArgExp);

			var callExp = Expression.New(ctorInfo, convertedArgExp);
			var lambda = Expression.Lambda<Func<T, TClass>>(callExp, paramExp);
			var ctor = lambda.Compile();
			ctorCache_.Add(cachKey, ctor);
			return ctor;

		}

		/// <summary>
		/// Names the parameter "arg" plus its index. A Convert node is added only when the types
		/// differ. Example: argType string with a constructor parameter of object gives
		/// Convert(arg0, Object); identical types pass the parameter through unchanged.
		/// </summary>
		private static void MakeParameterExpression(ConstructorInfo ctorInfo, Type argType, int argIndex, out ParameterExpression paramExp, out Expression exp) {
			paramExp = Expression.Parameter(argType, "arg" + argIndex);

			Expression convertedExp;
			Type paramType = ctorInfo.GetParameters()[argIndex].ParameterType;
			if(argType != paramType) {
				convertedExp = Expression.Convert(paramExp, paramType);
			} else {
				convertedExp = paramExp;
			}
			exp = convertedExp;
		}

		public static object Construct<T, T2>(this Type classType, T arg, T2 arg2) {
			var constructor = GetCtor<T, T2>(classType, Enums.NullResult.Default);
			return constructor(arg, arg2);
		}

		public static Func<T, T2, object> GetCtor<T, T2>(this Type classType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			var argType = typeof(T);
			Type arg2Type = typeof(T2);
			var cachKey = (classType, argType, arg2Type);
			GetConstructor(cachKey, new Type[] { argType, arg2Type }, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<T, T2, object>)untypedCtor!;
			}

			MakeParameterExpression(ctorInfo, argType, 0, out var paramExp, out var convertedArgExp);
			// Index 1 reads the constructor's second parameter type, so each argument is converted
			// against its own position.
			MakeParameterExpression(ctorInfo, arg2Type, 1, out var param2Exp, out var convertedArg2Exp);
			var callExp = Expression.New(ctorInfo, convertedArgExp, convertedArg2Exp);
			var lambda = Expression.Lambda(callExp, paramExp, param2Exp);
			var ctor = (Func<T, T2, object>)lambda.Compile();
			ctorCache_.Add(cachKey, ctor);
			return ctor;

		}

		public static TClass Construct<T, T2, TClass>(T arg, T2 arg2) {
			var constructor = GetCtor<T, T2, TClass>(Enums.NullResult.Default);
			return constructor(arg, arg2);
		}

		public static Func<T, T2, TClass> GetCtor<T, T2, TClass>(Enums.NullResult nullResult = Enums.NullResult.Default) {
			var classType = typeof(TClass);
			var argType = typeof(T);
			Type arg2Type = typeof(T2);
			var cachKey = (classType, argType, arg2Type);
			GetConstructor(cachKey, new Type[] { argType, arg2Type }, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<T, T2, TClass>)untypedCtor!;
			}

			MakeParameterExpression(ctorInfo, argType, 0, out var paramExp, out var convertedArgExp);
			MakeParameterExpression(ctorInfo, arg2Type, 1, out var param2Exp, out var convertedArg2Exp);
			var callExp = Expression.New(ctorInfo, convertedArgExp, convertedArg2Exp);
			var lambda = Expression.Lambda<Func<T, T2, TClass>>(callExp, paramExp, param2Exp);
			var ctor = lambda.Compile();
			ctorCache_.Add(cachKey, ctor);
			return ctor;

		}

		/// <summary>
		/// Matches on the runtime type of arg, so a string passed as object looks for a
		/// ctor(string). Calling arg.GetType() means a null arg throws before any lookup.
		/// </summary>
		public static object DynamicConstruct(this Type classType, object arg) {
			var constructor = GetDynamicCtor(classType, arg.GetType(), Enums.NullResult.Default);
			return constructor(arg);
		}

		/// <summary>
		/// The delegate takes object and casts inside the compiled body. If it is later called with
		/// an argument the constructor parameter cannot accept, the cast fails at call time.
		/// </summary>
		public static Func<object, object> GetDynamicCtor(this Type classType, Type argType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			var cachKey = (classType, argType);
			GetDynamicConstructor(cachKey, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<object, object>)untypedCtor!;
			}

			// The parameter is typed object, so a Convert to the constructor's parameter type is
			// added unless that parameter is itself object.
			MakeParameterExpression(ctorInfo, typeof(object), 0, out var paramExp, out var convertedArgExp);

			var callExp = Expression.New(ctorInfo, convertedArgExp);
			var lambda = Expression.Lambda(callExp, paramExp);
			var ctor = (Func<object, object>)lambda.Compile();
			dynamicCtorCache_.Add(cachKey, ctor);
			return ctor;

		}

		public static TClass DynamicConstruct<TClass>(object arg) {
			var constructor = GetDynamicCtor<TClass>(arg.GetType(), Enums.NullResult.Default);
			return constructor(arg);
		}

		public static Func<object, TClass> GetDynamicCtor<TClass>(Type argType, Enums.NullResult nullResult = Enums.NullResult.Default) {
			var classType = typeof(TClass);
			var cachKey = (classType, argType);
			GetDynamicConstructor(cachKey, out ConstructorInfo? ctorInfo, out object? untypedCtor, nullResult);
			if(ctorInfo == null) {
				return (Func<object, TClass>)untypedCtor!;
			}

			MakeParameterExpression(ctorInfo, typeof(object), 0, out var paramExp, out var convertedArgExp);

			var callExp = Expression.New(ctorInfo, convertedArgExp);
			var lambda = Expression.Lambda<Func<object, TClass>>(callExp, paramExp);
			var ctor = lambda.Compile();
			dynamicCtorCache_.Add(cachKey, ctor);
			return ctor;

		}

		/// <summary>
		/// Shared by every GetCtor overload. Values are delegates of differing Func shapes, or null
		/// for constructors known to be missing, and each reader casts the value to the shape it
		/// expects.
		/// </summary>
		private static readonly Dictionary<(Type classType, Type? arg1Type, Type? arg2Type), object?> ctorCache_ = new();

		/// <summary>
		/// Kept apart from ctorCache_ because these keys carry the runtime argument type and the
		/// delegates all take object.
		/// </summary>
		private static readonly Dictionary<(Type classType, Type? argType), object?> dynamicCtorCache_ = new();

		/// <summary>
		/// Follows the same three outcomes as GetConstructor, with a single argument type taken
		/// from the key.
		/// </summary>
		private static void GetDynamicConstructor((Type classType, Type? argType) cacheKey, out ConstructorInfo? ctorInfo, out object? untypedCtor, Enums.NullResult nullResult) {
			if(dynamicCtorCache_.TryGetValue(cacheKey, out untypedCtor)) {
				if(untypedCtor == null && nullResult == Enums.NullResult.Default) {
					throw new NotImplementedException(MissingCtorMessageString(cacheKey.classType, new Type[] { cacheKey.argType! }));
				}
				ctorInfo = null;
				return;
			}

			/* Find it */

			var classType = cacheKey.classType;
			var paramTypes = new Type[] { cacheKey.argType! };
			ctorInfo = classType.GetConstructor(BindingFlags.Instance | BindingFlags.Public, null, paramTypes, null);
			if(ctorInfo != null) {
				return;
			}

			dynamicCtorCache_.Add(cacheKey, null);
			if(nullResult == Enums.NullResult.Default) {
				throw new NotImplementedException(MissingCtorMessageString(classType, paramTypes));
			}
		}

		/* Call Static Method */

		private static readonly Dictionary<(Type classType, string name, Type? argType, Type? arg2Type, Type resultType), object?> staticMemberCache_ = new();

		/// <summary>
		/// Resolves the static method on the runtime type of instance, not on a declared type.
		/// </summary>
		public static TResult CallStaticFunc<T, TResult>(this object instance, string name, T arg) {
			var func = GetStaticFunc<T, TResult>(instance, name, Enums.NullResult.Default);
			return func(arg);
		}

		public static Func<T, TResult> GetStaticFunc<T, TResult>(this object instance, string name, Enums.NullResult nullResult = Enums.NullResult.Default) {
			return GetStaticFunc<T, TResult>(instance.GetType(), name, nullResult);

		}

		public static TResult CallStaticFunc<T, TResult>(this Type classType, string name, T arg) {
			var func = GetStaticFunc<T, TResult>(classType, name, Enums.NullResult.Default);
			return func(arg);
		}

		/// <summary>
		/// The key includes both the method name and TResult, so one method requested with two
		/// different TResult types gets two separately compiled delegates.
		/// </summary>
		public static Func<T, TResult> GetStaticFunc<T, TResult>(this Type classType, string name, Enums.NullResult nullResult = Enums.NullResult.Default) {
			var argType = typeof(T);
			var argTypes = new Type[] { argType };
			var resultType = typeof(TResult);
			var cacheKey = (classType, name, argType, (Type?)null, resultType);
			GetMethod(cacheKey, argTypes, out MethodInfo? methodInfo, out object? untypedMethod, nullResult);
			if(methodInfo == null) {
				return (Func<T, TResult>)untypedMethod!;
			}

			MakeParameterExpression(methodInfo, argTypes, 0, out var paramExp, out Expression? argExp);

			Expression callExp;
			// There is no instance expression because the method found is static.
			callExp = Expression.Call(methodInfo, argExp);

			var methodReturnType = methodInfo.ReturnType;
			// Example: a method returning Int32 requested with TResult object gets a Convert,
			// which boxes the result.
			if(resultType != methodReturnType) {
				callExp = Expression.Convert(callExp, resultType);
			}

			var lambda = Expression.Lambda<Func<T, TResult>>(callExp, paramExp);
			var ctor = lambda.Compile();
			staticMemberCache_.Add(cacheKey, ctor);
			return ctor;

		}


		/// <summary>
		/// Only public static methods whose parameters fit argTypes are considered. A method whose
		/// return type cannot be assigned to TResult counts as missing and is cached as null.
		/// </summary>
		private static void GetMethod((Type classType, string name, Type? argType, Type? arg2Type, Type resultType) cacheKey, Type[] argTypes, out MethodInfo? methodInfo, out object? untypeMethod, Enums.NullResult nullResult) {
			if(staticMemberCache_.TryGetValue(cacheKey, out untypeMethod)) {
				if(untypeMethod == null && nullResult == Enums.NullResult.Default) {
					throw new NotImplementedException(MissingCtorMessageString(cacheKey.classType, argTypes));
				}
				methodInfo = null;
				return;
			}

			/* Find it */

			var classType = cacheKey.classType;
			var methodName = cacheKey.name;
			methodInfo = classType.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public, null, argTypes, null);
			var resultType = cacheKey.resultType;

			// Example: a return type of Int32 with TResult object passes, because object is
			// assignable from Int32. A return type of Int32 with TResult String is treated as
			// missing.
			if(methodInfo != null && resultType.IsAssignableFrom(methodInfo.ReturnType)) {
				return;
			}

			staticMemberCache_.Add(cacheKey, null);
			if(nullResult == Enums.NullResult.Default) {
				throw new NotImplementedException(MissingMessageString(classType, methodName, argTypes, resultType));
			}
		}

		/// <summary>
		/// Works like the constructor version, but reads the argument type from argTypes at
		/// argIndex.
		/// </summary>
		private static void MakeParameterExpression(MethodInfo methodInfo, Type[] argTypes, int argIndex, out ParameterExpression paramExp, out Expression exp) {
			var argType = argTypes[argIndex];
			paramExp = Expression.Parameter(argType, "arg" + argIndex);

			Expression convertedExp;
			var paramType = methodInfo.GetParameters()[argIndex].ParameterType;
			if(argType != paramType) {
				convertedExp = Expression.Convert(paramExp, paramType);
			} else {
				convertedExp = paramExp;
			}
			exp = convertedExp;
		}
	}
	/// <summary>
	/// Only Name can change and raise PropertyChanged. Value is fixed at construction and never
	/// raises an event.
	/// </summary>
	internal class NameValueClass<TValue> : INotifyPropertyChanged {
		private (string name, TValue value) tuple_;

		public event PropertyChangedEventHandler? PropertyChanged;

		public NameValueClass(string name, TValue value) {
			tuple_ = (name, value);
		}

		public string Name {
			get => tuple_.name;
			set {
				// String equality is ordinal, so assigning an identical name raises no event.
				if(value == tuple_.name) {
					return;
				}
				tuple_ = (value, tuple_.value);
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Name)));
			}
		}

		public TValue Value => tuple_.value;

		public override string ToString() {
			// Uses ValueTuple formatting. For example, ("Width", 10) prints as "(Width, 10)".
			return tuple_.ToString();
		}
	}

	// The value factory is removed at first use.
	internal class NullablePropertyStore<T> where T : class {
		/// <summary>
		/// While this is non-null, the value has not been produced yet. Setting it to null is what
		/// marks the value as created.
		/// </summary>
		private Func<T>? valueFactory_;
		private T? value_;

		/// <summary>
		/// No factory is given, so the store reports IsValueCreated as true at once and holds null.
		/// </summary>
		public NullablePropertyStore(string name) {
			Name = name;
		}

		/// <summary>
		/// With an initial value.
		/// </summary>
		/// <param name="name">Name of the property.</param>
		/// <param name="value"></param>
		public NullablePropertyStore(string name, T value) : this(name) {
			value_ = value;
		}

		/// <summary>
		/// For deferred valuation.
		/// </summary>
		/// <param name="name">Name of the property.</param>
		/// <param name="valueFactory"></param>
		public NullablePropertyStore(string name, Func<T>? valueFactory) : this(name) {
			// Passing a null factory behaves the same as the name-only constructor.
			valueFactory_ = valueFactory;
		}

		public string Name { get; }

		/* Reading Values */

		/// <summary>
		/// Could return NULL.
		/// </summary>
		[SuppressMessage("Usage", "VSTHRD002", Justification = "Property accessor. Just lets it fail if timed out.")]
		public T? Value {
			// The factory runs on the first read only. It is cleared after it returns, so a
			// factory that throws stays in place and runs again on the next read.
			get {
				if(valueFactory_ != null) {
					value_ = valueFactory_();
					valueFactory_ = null;
				}

				return value_;
			}
		}

		/// <summary>
		/// True once the factory has been consumed by a read or an update, or when no factory was
		/// given.
		/// </summary>
		public bool IsValueCreated => valueFactory_ == null;

		/// <summary>
		/// Update the value and return whether it was updated or not.
		/// RaisePropertyChanged if the return value is true.
		/// </summary>
		public bool UpdateValue(T value) {
			// A pending factory is dropped without running, and the call reports true even if the
			// value equals what the factory would have made.
			if(valueFactory_ != null) {
				valueFactory_ = null;
				value_ = value;
				return true;
			}
			// Uses EqualityComparer<T>.Default, so a type's Equals override decides what counts as
			// a change, and two nulls count as equal.
			var updated = !EqualityComparer<T>.Default.Equals(value, value_);
			// The value is assigned even when it compares equal, so an equal but distinct instance
			// replaces the one stored.
			value_ = value;
			return updated;
		}
	}

	/// <summary>
	/// Stores objects grouped by their type, each with a <see cref="string" /> key.
	/// Thread Safety: undefined.
	/// </summary>
	internal sealed class ObjectIndexer {
		/// <summary>
		/// Maps each registration type to a table of keys and objects. It is created on the first
		/// add and set back to null when flushed empty.
		/// </summary>
		private Dictionary<Type, Dictionary<string, object>>? typeTable_;

		public void AddObject(string key, object @object) {
			// Registers under the runtime type, so a MemoryStream added here is not found by a
			// lookup for Stream.
			InternalAddObject(@object.GetType(), key, @object);
		}

		public void AddObject(Type type, string key, object @object) {
			// The object must be an instance of the registration type. For example, a MemoryStream
			// may be registered under Stream.
			if(!type.IsAssignableFrom(@object.GetType())) {
				throw new ArgumentException(Strings.INCOMPATIBLE_ARGUMENTS);
			}
			InternalAddObject(type, key, @object);
		}

		public void AddObject<T>(string key, object @object) {
			if(!typeof(T).IsAssignableFrom(@object.GetType())) {
				throw new ArgumentException(Strings.INCOMPATIBLE_ARGUMENTS);
			}
			InternalAddObject(typeof(T), key, @object);
		}

		private void InternalAddObject(Type type, string key, object @object) {
			if(typeTable_ == null) {
				typeTable_ = new Dictionary<Type, Dictionary<string, object>>();
			}
			if(!typeTable_.TryGetValue(type, out var objectIndex)) {
				objectIndex = new Dictionary<string, object>();
				typeTable_.Add(type, objectIndex);
			}
			// Dictionary.Add throws if the key already exists for the same type. The same key
			// under different types is allowed.
			objectIndex.Add(key, @object);

		}

		public bool TryGetObject(Type type, string key, [NotNullWhen(true)] out object? @object) {
			// The out value is set by the last TryGetValue only when the whole chain succeeds, and
			// otherwise stays null.
			@object = null;
			return typeTable_ != null
				&& typeTable_.TryGetValue(type, out var objectIndex)
				&& objectIndex.TryGetValue(key, out @object);
		}

		public bool TryGetObject<T>(string key, [NotNullWhen(true)] out T? typedObject) where T : class {
			if(typeTable_ != null
				&& typeTable_.TryGetValue(typeof(T), out var objectIndex)
				&& objectIndex.TryGetValue(key, out var @object)) {
				// Every add checks that the object fits its registration type, so this cast
				// succeeds for anything found under typeof(T).
				typedObject = (T)@object;
				return true;
			}
			typedObject = null;
			return false;
		}

		public object GetObject(Type type, string key) {
			if(!TryGetObject(type, key, out var @object)) {
				// Thrown with no message when the type or the key is absent.
				throw new InvalidOperationException();
			}
			return @object;
		}

		public T GetObject<T>(string key) where T : class {
			if(!TryGetObject<T>(key, out var @object)) {
				throw new InvalidOperationException();
			}
			return @object;
		}

		/// <summary>
		/// Clears every per-type table, then drops the outer table. The next add creates it again.
		/// </summary>
		public void FlushTables() {
			if(typeTable_ != null) {
				// Detach individual objects first
				foreach(var (_, value) in typeTable_) {
					value.Clear();
				}
				typeTable_.Clear();
				typeTable_ = null;
			}
		}

		public void FlushTables(Type type) {
			if(typeTable_ != null && typeTable_.TryGetValue(type, out var objectIndex)) {
				objectIndex.Clear();
				typeTable_.Remove(type);
				// Removing the last type's table returns the index to its initial null state, the
				// same as a full flush.
				if(typeTable_.Count == 0) {
					typeTable_.Clear();
					typeTable_ = null;
				}
			}
		}

		public void FlushTables<T>() {
			FlushTables(typeof(T));
		}
	}

	/// <summary>
	/// Implements the <see cref="INotifyPropertyChanged" /> interface and exposes a <see cref="RaisePropertyChanged" /> method for derived classes to raise the <see cref="PropertyChanged" /> event. The method uses the <see cref="CallerMemberNameAttribute" /> attribute to get the name of the calling member.
	/// </summary>
	internal abstract class ObservableObject : INotifyPropertyChanged {
		/// <summary>
		/// Wraps a private backing event so the class can detect when the subscriber list goes from
		/// empty to non-empty and back.
		/// </summary>
		public event PropertyChangedEventHandler? PropertyChanged {
			add {
				// Checked before adding, so OnFirstObserverConnected runs only when the list was
				// empty.
				var mustInvokeObserverManagementEvents = PropertyChanged_ == null;
				PropertyChanged_ += value;
				if(mustInvokeObserverManagementEvents) {
					OnFirstObserverConnected();
				}
			}
			// OnLastObserverDisconnected runs whenever the list is empty after a removal. This
			// includes removing a handler that was never added while no observers are connected.
			remove {
				PropertyChanged_ -= value;
				if(PropertyChanged_ == null) {
					OnLastObserverDisconnected();
				}
			}
		}

		private event PropertyChangedEventHandler? PropertyChanged_;

		protected bool ObserversConnected => PropertyChanged_ != null;

		protected virtual void OnFirstObserverConnected() {
		}

		protected virtual void OnLastObserverDisconnected() {
		}

		/// <summary>
		/// Has the shape of an event handler. It re-raises another object's PropertyChanged as its
		/// own, keeping the same arguments but with this as the sender.
		/// </summary>
		protected void ForwardPropertyChanged(object sender, PropertyChangedEventArgs e) => PropertyChanged_?.Invoke(this, e);

		protected void RaisePropertyChanged([CallerMemberName] string? propertyName = null) {
			// When called from a property, CallerMemberName supplies that property's name as the
			// argument.
			PropertyChanged_?.Invoke(this, new PropertyChangedEventArgs(propertyName!));
		}

		public enum PropertyChangeAction {
			RaiseEvent,
			Silent
		}


		/// <summary>Assigns new values to the property storage member and raises the PropertyChanged event for the calling property using the CallerMemberNameAttribute.</summary>
		/// <typeparam name="T">The type of parameters (inferred).</typeparam>
		/// <param name="store">A storage member for a property.</param>
		/// <param name="value">The new value.</param>
		/// <param name="propertyName">The name of the property that has changed (inferred from caller name).</param>
		/// <returns>True when the <paramref name="store" /> is updated with the <paramref name="value" />.</returns>
		protected bool UpdateProperty<T>(ref T store, T value, [CallerMemberName] string? propertyName = null) {
			// Example: a store holding 5 and a value of 5 returns false, leaving the store
			// unchanged and raising no event.
			var updated = !EqualityComparer<T>.Default.Equals(value, store);
			if(updated) {
				store = value;
				PropertyChanged_?.Invoke(this, new PropertyChangedEventArgs(propertyName));
			}
			return updated;
		}


		/// <summary>
		/// Update with <see cref="PropertyStore{T}" /> which has a default value.
		/// </summary>
		/// <returns>True when the <paramref name="store" /> is updated with the <paramref name="value" />.</returns>
		protected bool UpdateProperty<T>(PropertyStore<T> store, T value) {
			// Before the store reports a created value, the update goes through without raising
			// PropertyChanged, and the store's own result is returned.
			if(!store.IsValueCreated) {
				return store.UpdateValue(value);
			}
			var updated = store.UpdateValue(value);
			if(updated) {
				PropertyChanged_?.Invoke(this, new PropertyChangedEventArgs(store.Name));
			}
			return updated;
		}

		/// <summary>
		/// Update with <see cref="NullablePropertyStore{T}" /> which has a default valueFactory.
		/// </summary>
		/// <returns>True when the <paramref name="store" /> is updated with the <paramref name="value" />.</returns>
		protected bool UpdateProperty<T>(NullablePropertyStore<T> store, T value) where T : class {
			// IsValueCreated is false only while the factory is pending, which means Value has
			// never been read. The update then discards the factory, returns true and raises no
			// event.
			if(!store.IsValueCreated) {
				return store.UpdateValue(value);
			}
			var updated = store.UpdateValue(value);
			if(updated) {
				PropertyChanged_?.Invoke(this, new PropertyChangedEventArgs(store.Name));
			}
			return updated;
		}
	}
}
