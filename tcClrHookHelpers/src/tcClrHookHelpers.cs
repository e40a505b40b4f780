/*
 * Exposes managed runtime services to unmanaged COM callers. DomainHelper forwards AppDomain
 * assembly-load events to a native callback, and Initialize must run before Dispose has any
 * effect. MarshalHelper wraps reflection, array access, boxing, enum formatting and member
 * metadata behind entry points that marshal objects as interface pointers. Its "3" variants
 * convert values on the way in and out, passing primitives, enum names and object arrays directly
 * and wrapping any other object in ObjectWrapper3, which ChangeType3 unwraps when it comes back.
 * WinFormsInvoke hands two 64-bit values to a native DoCall callback on a control's owning thread,
 * either synchronously with event handshakes and retries or fire-and-forget.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.ComponentModel;
using System.Security;

namespace FensaRex.TestComplete5.Hook
{
	/// <summary>
	/// Native callback that receives each assembly loaded into the watched domain. Because it is
	/// IUnknown-based, calls go through vtable slots, so the method order must match the native
	/// declaration.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("960bf727-bd92-42ee-a3ea-aece3ae107fb")]
	[SuppressUnmanagedCodeSecurity]
	internal interface ItcClrAppDomainEvents
	{
		void OnAssemblyLoad(
			[MarshalAs(UnmanagedType.Interface)]
			object LoadedAssembly
		);
	}

	/// <summary>
	/// Native callback run on the control's thread. It receives the func and data values exactly as
	/// SyncInvoke or AsyncInvoke were given them.
	/// </summary>
	[ComImport]
	[InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
	[Guid("C946A634-4A8B-4076-AC17-BF249B324B8C")]
	[SuppressUnmanagedCodeSecurity]
	internal interface ItcWinFormsInvoke
	{
		 void DoCall(Int64 Func, Int64 Data);
	}

	[ComVisible(true)]
	[Guid("22688c7f-964a-4f4c-b998-b46baf16efb1")]
	[ClassInterface(ClassInterfaceType.None)]
	[SuppressUnmanagedCodeSecurity]
	public class DomainHelper
	{

		private AppDomain domain;
		private ItcClrAppDomainEvents callback;

		private Boolean isInitialized = false;

		public DomainHelper()
		{
		}

		/// <summary>
		/// The cast to ItcClrAppDomainEvents happens before subscribing. If it throws, no handler
		/// is attached and isInitialized stays false, so a later Dispose does nothing.
		/// </summary>
		public void Initialize(AppDomain domain, [MarshalAs(UnmanagedType.Interface)] Object callback)
		{
			this.domain = domain;
			this.callback = (ItcClrAppDomainEvents)callback;
			domain.AssemblyLoad += new AssemblyLoadEventHandler(OnAssemblyLoad);
			isInitialized = true;
		}

		public void Dispose()
		{
			// Does nothing if Initialize was never called or Dispose already ran.
			if (!isInitialized) return;
			isInitialized = false;
			// Removing a freshly built delegate works because delegate equality compares target
			// and method, not instance identity.
			domain.AssemblyLoad -= new AssemblyLoadEventHandler(OnAssemblyLoad);
			// Drops the runtime-callable-wrapper reference obtained when Initialize cast the
			// callback.
			Marshal.ReleaseComObject(callback);
			callback = null;
			domain = null;
		}

		/// <summary>
		/// Runs on whichever thread loads the assembly, and hands the Assembly to native code as an
		/// interface pointer.
		/// </summary>
		private void OnAssemblyLoad(Object sender, AssemblyLoadEventArgs args)
		{
			callback.OnAssemblyLoad(args.LoadedAssembly);
		}

	}

    /// <summary>
    /// Opaque holder that ConvertResult3 returns for results that are not null, arrays, enums or
    /// primitives. ChangeType3 unwraps it when the object is passed back as an argument.
    /// </summary>
    [ComVisible(true)]
	[Guid("B1603EC6-5A0B-4766-AB4F-1A15DE50A709")]
	[ClassInterface(ClassInterfaceType.None)]
	[SuppressUnmanagedCodeSecurity]
    public class ObjectWrapper3
    {
        private Object source;

        public ObjectWrapper3(Object source)
		{
            this.source = source;
        }

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object GetSource()
		{
            return source;
        }
    }

	[ComVisible(true)]
	[Guid("FA9528F6-42FF-4f89-84C8-033DF031D66C")]
	[ClassInterface(ClassInterfaceType.None)]
	[SuppressUnmanagedCodeSecurity]
	public class MarshalHelper
	{
		public MarshalHelper() { }

		/// <summary>
		/// The methods from here to CallConstructor pass objects through untouched. The parameters
		/// argument must be an Object[], or the cast throws InvalidCastException.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		public Object CreateInstance(Type type)
		{
			return Activator.CreateInstance(type);
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object GetField(FieldInfo field, [MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return field.GetValue(obj);
		}

		public void SetField(FieldInfo field, [MarshalAs(UnmanagedType.Interface)] Object obj, [MarshalAs(UnmanagedType.Interface)] Object value)
		{
			field.SetValue(obj, value);
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object CallMethod(MethodInfo method, [MarshalAs(UnmanagedType.Interface)] Object obj, [MarshalAs(UnmanagedType.Interface)] Object parameters)
		{
			return method.Invoke(obj, (Object[])parameters);
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object CallConstructor(ConstructorInfo constructor, [MarshalAs(UnmanagedType.Interface)] Object parameters)
		{
			return constructor.Invoke((Object[])parameters);
		}

		public Object GetField3(FieldInfo field, [MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return ConvertResult3(field.GetValue(obj));
		}

		public void SetField3(FieldInfo field, [MarshalAs(UnmanagedType.Interface)] Object obj, Object value)
		{
			field.SetValue(obj, ChangeType3(value, field.FieldType));			
		}

		/// <summary>
		/// Converts arguments in place, so the caller's array is modified. It indexes params_info
		/// by argument position, so passing more arguments than the method declares throws
		/// IndexOutOfRangeException before the call.
		/// </summary>
		public Object CallMethod3(MethodInfo method, [MarshalAs(UnmanagedType.Interface)] Object obj, Object[] parameters)
		{
			ParameterInfo[] params_info = method.GetParameters();
			for (int i = 0; i < parameters.Length; i++)
			{
				parameters[i] = ChangeType3(parameters[i], params_info[i].ParameterType);
			}
			return ConvertResult3(method.Invoke(obj, parameters));
		}

		/// <summary>
		/// Follows the same argument conversion and result wrapping as CallMethod3, applied to a
		/// constructor.
		/// </summary>
		public Object CallConstructor3(ConstructorInfo constructor, Object[] parameters)
		{
			ParameterInfo[] params_info = constructor.GetParameters();
			for (int i = 0; i < parameters.Length; i++)
			{
				parameters[i] = ChangeType3(parameters[i], params_info[i].ParameterType);
			}
			return ConvertResult3(constructor.Invoke(parameters));
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object NewArray(Type elementType, int length)
		{
			return Array.CreateInstance(elementType, length);
		}

		/// <summary>
		/// Array.GetValue(int) only works on one-dimensional arrays. A multi-dimensional array
		/// throws here and in SetArrayValue.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		public Object GetArrayValue([MarshalAs(UnmanagedType.Interface)] Object array, int index)
		{
			return ((Array)array).GetValue(index);
		}

		public void SetArrayValue([MarshalAs(UnmanagedType.Interface)] Object array, [MarshalAs(UnmanagedType.Interface)] Object value, int index)
		{
			((Array)array).SetValue(value, index);
		}

		public int GetArrayLength([MarshalAs(UnmanagedType.Interface)] Object array)
		{
			return ((Array)array).Length;
		}

		/// <summary>
		/// Each Box method returns the boxed managed value as an interface pointer, so native code
		/// holds a handle to a managed object rather than a COM variant.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxBoolean(Boolean value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxChar(Char value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxSByte(SByte value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxByte(Byte value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxInt16(Int16 value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxUInt16(UInt16 value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxInt32(Int32 value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxUInt32(UInt32 value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxInt64(Int64 value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxUInt64(UInt64 value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxSingle(Single value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxDouble(Double value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxString(String value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxDateTime(DateTime value)
		{
			return value;
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxDecimal(Decimal value)
		{
			return value;
		}

		/// <summary>
		/// In a 32-bit process, the IntPtr constructor throws OverflowException for values that do
		/// not fit in 32 bits.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		public Object BoxIntPtr(Int64 value)
		{
			return new IntPtr(value);
		}



		/// <summary>
		/// Each Unbox method casts to the exact boxed type. A boxed Int32 passed to UnboxInt64
		/// throws InvalidCastException instead of widening.
		/// </summary>
		public Boolean UnboxBoolean([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Boolean)value;
		}

		public Char UnboxChar([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Char)value;
		}

		public SByte UnboxSByte([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (SByte)value;
		}

		public Byte UnboxByte([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Byte)value;
		}

		public Int16 UnboxInt16([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Int16)value;
		}

		public UInt16 UnboxUInt16([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (UInt16)value;
		}

		public Int32 UnboxInt32([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Int32)value;
		}

		public UInt32 UnboxUInt32([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (UInt32)value;
		}

		public Int64 UnboxInt64([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Int64)value;
		}

		public UInt64 UnboxUInt64([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (UInt64)value;
		}

		public Single UnboxSingle([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Single)value;
		}

		public Double UnboxDouble([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Double)value;
		}

		public String UnboxString([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (String)value;
		}

		public DateTime UnboxDateTime([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (DateTime)value;
		}

		public Decimal UnboxDecimal([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (Decimal)value;
		}

		public IntPtr UnboxIntPtr([MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return (IntPtr)value;
		}

		public Boolean IsReferenceEquals([MarshalAs(UnmanagedType.Interface)] Object obj1,
			[MarshalAs(UnmanagedType.Interface)] Object obj2)
		{
			return Object.ReferenceEquals(obj1, obj2);
		}

		/// <summary>
		/// The weak reference lets native code keep track of an object without keeping it alive.
		/// GetWeakReferenceTarget returns null once the object has been collected.
		/// </summary>
		public WeakReference CreateWeakReference([MarshalAs(UnmanagedType.Interface)] Object target)
		{
			return new WeakReference(target);
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Object GetWeakReferenceTarget(WeakReference reference)
		{
			return reference.Target;
		}

		/// <summary>
		/// The "F" format treats the value as flags. For example, 3 with members A=1 and B=2 gives
		/// "A, B". The numeric "d" form is tried only when Format throws, for instance for a
		/// non-enum boxed value.
		/// </summary>
		public static String EnumInstanceToString(object value)
		{
			String name = null;
			try
			{
				name = Enum.Format(value.GetType(), value, "F");
			}
			catch { }
			if (name == null)
			{
				name = ((Enum)value).ToString("d");
			}
			return name;
		}


		/// <summary>
		/// The text is built from the runtime type of value, not from the type argument.
		/// </summary>
		public String GetEnumString(Type type, [MarshalAs(UnmanagedType.Interface)] Object value)
		{
			return EnumInstanceToString(value);
		}


		/// <summary>
		/// Parsing ignores case and accepts the comma-separated names or numeric strings that
		/// EnumInstanceToString produces.
		/// </summary>
		[return: MarshalAs(UnmanagedType.Interface)]
		public Object ParseEnumString(Type type, String value)
		{
			return Enum.Parse(type, value, true);
		}

		[return: MarshalAs(UnmanagedType.Interface)]
		public Type GetTypeForObject([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return obj.GetType();
		}

		/// <summary>
		/// The checks run in a fixed order. Arrays are rebuilt with object elements, and enums
		/// become name strings. Primitive values pass as they are. Strings, decimals and DateTime
		/// are not primitive, so they come back wrapped in ObjectWrapper3 like any other object.
		/// </summary>
		private static Object ConvertResult3(Object result)
		{
			if (result == null) return null;
			if (result.GetType().IsArray) return ChangeType3(result, typeof(Object[]));
			if (result.GetType().IsEnum) return EnumInstanceToString(result);
			if (result.GetType().IsPrimitive) return result;
			return new ObjectWrapper3(result);
		}

		/// <summary>
		/// Non-array targets: IConvertible values are converted, and anything else, including null,
		/// is returned unchanged. For example, the string "5" with target Int32 gives 5. For an
		/// enum target, the int 2 becomes the text "2", which Enum.Parse accepts as a numeric
		/// value.
		/// </summary>
		private static Object ChangeType3(Object arg, Type toType)
		{
			// unwrap baked objects
            if (arg is ObjectWrapper3) arg = (arg as ObjectWrapper3).GetSource();

			// converting object
			if (!toType.IsArray)
			{
				if (arg is IConvertible)
				{
					Object value = null;
					if (toType.IsEnum)
					{
						//Try Parse		
						try
						{
							value = Enum.Parse(toType, arg.ToString(), true);
						}
						catch { }
					}

					// Convert.ChangeType is used only when the enum parse failed or the target is
					// not an enum.
					if (value == null)
					{
						value = Convert.ChangeType(arg, toType);
					}

					return value;
				}	
				return arg;
			}
						
			// converting array; null stays null
			if (arg == null) return null;
			// For array targets, a non-array argument throws InvalidCastException here.
			Array source = (Array) arg;
			int rank = source.Rank;
			int[] source_lobounds = new int[rank];
			int[] dims = new int[rank];
			int[] pos = new int[rank];

			for (int i = 0; i < rank; i++)
			{
				source_lobounds[i] = source.GetLowerBound(i);
				dims[i] = source.GetLength(i);
				pos[i] = 0;
			}
						
			// The target keeps the rank, lengths and lower bounds of the source, so only the
			// element type changes.
			Array target = Array.CreateInstance(toType.GetElementType(), dims, source_lobounds);

			// The flat index is split with the first dimension varying fastest, offset by each
			// lower bound. For example, with dims {2,3}, lower bounds {1,0} and i=4, pos becomes {1,2}.
			for (int i = 0; i < source.Length; i++)
			{
				int k = i;
				for (int j = 0; j < rank; j++)
				{
					pos[j] = k % dims[j] + source_lobounds[j];
					k /= dims[j];
				}
				Object value = source.GetValue(pos);
				// unwrap baked object
				if (value is ObjectWrapper3) value = (value as ObjectWrapper3).GetSource();

				// Converting each element recursively lets nested or jagged arrays convert at
				// every level.
				target.SetValue(ChangeType3(value, toType.GetElementType()), pos);
			}
			
			return target;
		}

		public Type GetParameterType(ParameterInfo info)
		{
			return info.ParameterType;
		}

		public MethodBase CastMethodInfoToMethodBase(MethodInfo mi)
		{
			return mi;
		}

		/// <summary>
		/// The cast helpers from here on throw InvalidCastException when the object is not of the
		/// requested reflection type.
		/// </summary>
		public MethodInfo CastMethodBaseToMethodInfo(MethodBase mb)
		{
			return (MethodInfo)mb;
		}

		public ConstructorInfo CastMethodBaseToConstructorInfo(MethodBase mb)
		{
			return (ConstructorInfo)mb;
		}

		public MethodInfo CastIUnknownToMethodInfo([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (MethodInfo)obj;
		}

		public PropertyInfo CastIUnknownToPropertyInfo([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (PropertyInfo)obj;
		}

		public MethodBase CastIUnknownToMethodBase([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (MethodBase)obj;
		}

		public FieldInfo CastIUnknownToFieldInfo([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (FieldInfo)obj;
		}

		public ParameterInfo CastIUnknownToParameterInfo([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (ParameterInfo)obj;
		}

		public MemberInfo CastIUnknownToMemberInfo([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (MemberInfo)obj;
		}

		public Type CastIUnknownToType([MarshalAs(UnmanagedType.Interface)] Object obj)
		{
			return (Type)obj;
		}


		/// <summary>
		/// The raw type-handle pointer and the assembly's full name together let native code
		/// identify the type.
		/// </summary>
		public void GetTypeInformation(Type type, out String typeAssemblyName, out IntPtr runtimeTypeHandle)
		{
			typeAssemblyName = type.Assembly.FullName;
			runtimeTypeHandle = type.TypeHandle.Value;
		}

		/// <summary>
		/// For a constructor, which has no return type, the type it was obtained through is
		/// reported in place of a return type.
		/// </summary>
		public void GetMethodInformation(MethodBase mb, out Type returnType, out Type[] paramTypes)
		{
			if ((mb as MethodInfo) != null)
			{
				returnType = (mb as MethodInfo).ReturnType;
			} else {
				returnType = mb.ReflectedType;
            }
				

			ParameterInfo[] pars = mb.GetParameters();
			paramTypes = new Type[pars.GetLength(0)];
			Int32 paramNumber = 0;
			foreach (ParameterInfo param in pars)
			{
				paramTypes[paramNumber] = param.ParameterType;
				paramNumber++;
			}
		}

		public void GetSimpleMethodInformation(MethodBase mb, out String methodName, out Boolean isConstructor)
		{
			methodName = mb.Name;
			isConstructor = mb.IsConstructor;
		}

		/// <summary>
		/// When a property has both accessors, the setter overwrites methodInfo, so isPublic and
		/// the ownership test follow the setter. The method returns false when no accessor is
		/// found, even a non-public one.
		/// </summary>
		public Boolean GetPropertyInfomation(PropertyInfo property, Type type, out Boolean isPublic, 
			out String propName, out MethodInfo getMethod, out MethodInfo setMethod)
		{
			propName = property.Name;
			getMethod = null;
			setMethod = null;
			isPublic = true;
			Boolean hasGetMethod = property.CanRead;
			Boolean hasSetMethod = property.CanWrite;

			MethodInfo methodInfo = null;                        
            if (hasGetMethod) {
				methodInfo = getMethod = property.GetGetMethod(true);
            }                
            if (hasSetMethod) {
				methodInfo = setMethod = property.GetSetMethod(true);
			}

			if (methodInfo == null)
				return false;            

			isPublic = methodInfo.IsPublic;
			Type t = methodInfo.GetBaseDefinition().DeclaringType;
			// Same ownership rule as GetMethodsDeclaredInType. An accessor overriding a virtual
			// from a base class has its base definition in that base class, so it usually fails
			// the test.
			return t == type || t.BaseType == type.BaseType;
		}

		/// <summary>
		/// Only public accessors are looked up. Indexers, write-only properties and properties
		/// without a public getter return false with propName possibly left null.
		/// </summary>
		public Boolean GetPropertyInfomation3(PropertyInfo property, out Boolean isPublic, 
			out String propName, out MethodInfo getMethod, out MethodInfo setMethod)
		{
			isPublic = false;
			propName = null;
			getMethod = null;
			setMethod = null;
			if (property.GetIndexParameters().GetLength(0) > 0)
			{
				// property indexer hode
				return false;
			}
			
			propName = property.Name;
			getMethod = property.GetGetMethod();

			if (getMethod == null)
			{
				// unaccessable property
				return false;
			}

			isPublic = getMethod.IsPublic;
			setMethod = property.GetSetMethod();
			if (setMethod != null)
				isPublic = isPublic && setMethod.IsPublic;

			return true;
		}

		public void GetFieldInformation(FieldInfo field, out Boolean isPublic, out Boolean isPrivate, out Type fieldType, out String fieldName)
		{
			isPublic = field.IsPublic;
			isPrivate = field.IsPrivate;
			fieldType = field.FieldType;
			fieldName = field.Name;
		}

		/// <summary>
		/// Keeps a method when its base definition is declared in the type itself, or in a type
		/// with the same base type. For D : B, a method first declared in D is kept, while D's
		/// override of a virtual from B has base definition B.M and is dropped.
		/// </summary>
		public void GetMethodsDeclaredInType(BindingFlags flags, Type type, out MethodInfo[] methods)
		{
			MethodInfo[] members = type.GetMethods(flags);
			MethodInfo[] tmp_methods = new MethodInfo[members.Length];
			int existingMethodCount = 0;
			int index = 0;
			foreach (MethodInfo method in members)
			{
				Type t = method.GetBaseDefinition().DeclaringType;
				if (t == type || t.BaseType == type.BaseType)
				{                    
					tmp_methods[index] = method;
					index++;
				}
			}

			// Second pass copies only the kept methods into an array of exact length.
			methods = new MethodInfo[index];
			existingMethodCount = index;
			for (index = 0; index < existingMethodCount; index++)
			{
				methods[index] = tmp_methods[index];
			}
		}		

	}	

	[ComVisible(true)]
	[Guid("4180DDE3-686B-4575-80F2-02FE05930EE3")]
	[ClassInterface(ClassInterfaceType.None)]
	[SuppressUnmanagedCodeSecurity]
	public class WinFormsInvoke
	{
		/// <summary>
		/// Lets queued UI-thread calls reach the events object only while SyncInvoke still owns it.
		/// After ClearObject, a late-running call sees null and skips DoCall instead of using a COM
		/// object that has already been released.
		/// </summary>
		public class ObjectProvider
		{
			Object m_Object = null;
			public ObjectProvider(Object AObject)
			{
				m_Object = AObject;
			}

			public void ClearObject()
			{
				lock (this)
				{
					m_Object = null;
				}
			}

			public Object GetObject()
			{
				Object Result = null;
				lock (this)
				{
					Result = m_Object;
				}
				return Result;
			}
		}

		/// <summary>
		/// SyncInvoke makes up to this many dispatch attempts. With the one-second start timeout
		/// below, it gives up after roughly three seconds.
		/// </summary>
		private const Int32 cSyncInvokeCount = 3;
		private const Int32 cSyncInvokeTimeOut = 1000; //1000 ms. = 1 sec.

		/// <summary>
		/// One signature covers both targets, so either can be queued through BeginInvoke with the
		/// same five-element argument array.
		/// </summary>
		private delegate void InvokeDelegate(Object events, Int64 func, Int64 data, IntPtr ev, IntPtr ev2);
		private InvokeDelegate method;
		private InvokeDelegate method2;
        /// <summary>
        /// WaitForSingleObject returns 0 when the handle is signalled and UInt32.MaxValue on
        /// failure. UInt32.MaxValue as the timeout means wait without limit.
        /// </summary>
        [DllImport("kernel32.dll")]
		static extern UInt32 WaitForSingleObject(IntPtr handle, UInt32 timeOut);
		[DllImport("kernel32.dll", CharSet=CharSet.Auto)]
		static extern IntPtr CreateEvent(IntPtr lpEventAttributes, [MarshalAs(UnmanagedType.Bool)] Boolean bManualReset, [MarshalAs(UnmanagedType.Bool)] Boolean bInitialState, String lpName);
  		[DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
		static extern Boolean CloseHandle(IntPtr hObject);
		[DllImport("Kernel32.dll", CharSet=CharSet.Auto)]
		static extern Boolean SetEvent(IntPtr hEvent);

		public WinFormsInvoke()
		{
			method = new InvokeDelegate(this.doSyncInvoke);
			method2 = new InvokeDelegate(this.doSyncInvoke2);
		}
       
        /// <summary>
        /// timeouted starts true and is cleared only when a queued call signals that it started, or
        /// when the call runs directly. Each retry creates new events and a new ObjectProvider, so
        /// a stale earlier attempt cannot signal the current one.
        /// </summary>
        public void SyncInvoke(ISynchronizeInvoke control, [MarshalAs(UnmanagedType.Interface)] Object events, Int64 func, Int64 data, out Boolean timeouted)
		{
			timeouted = true;
			try
			{
				if (control.InvokeRequired)
				{
					for (Int32 i = 0; i < cSyncInvokeCount; i++)
					{
						IntPtr evSync = CreateEvent(IntPtr.Zero, true, false, null);
						IntPtr evDone = CreateEvent(IntPtr.Zero, true, false, null);

						ObjectProvider op = new ObjectProvider(events);

						try
						{
							IAsyncResult r = control.BeginInvoke(method2, new object[] {op, func, data, evSync, evDone});
							System.Threading.Thread.Sleep(0);
							
							// If evSync could not be created, the condition skips the wait and the
							// dispatch is treated as started.
							if (evSync != IntPtr.Zero && WaitForSingleObject(evSync, cSyncInvokeTimeOut) != 0)
							{        
								// if the synchronization event gets timed-out, the invocation will fail                              
							}
							else
							{
								if (evDone == IntPtr.Zero)
								{
									// if the function finish event wasn't created for some reason, 
									// we'll stop the call just after the call was dispatched
									control.EndInvoke(r);
								} else
								{
									//wait until function will be invoked
									WaitForSingleObject(evDone, UInt32.MaxValue);
								}
								timeouted = false;
								break;
							}

						}
						finally 
						{
							// Closing the handles also stops stale queued attempts. Their
							// WaitForSingleObject on a closed handle fails, so doSyncInvoke2
							// returns without calling.
							CloseHandle(evSync);
							CloseHandle(evDone);
							op.ClearObject();
						}
					}
				}
				else
				{
					// On the owning thread, the call runs inline with no events, so it cannot time
					// out.
					timeouted = false;
					ObjectProvider op = new ObjectProvider(events);
					doSyncInvoke2(op, func, data, IntPtr.Zero, IntPtr.Zero);
					op.ClearObject();
				}
			} 
			finally
			{
				// release ownership of 'events' object
				Marshal.ReleaseComObject(events);
			}
		}

		/// <summary>
		/// Gives no timeout or result. The events reference is released by doSyncInvoke once DoCall
		/// returns.
		/// </summary>
		public void AsyncInvoke(ISynchronizeInvoke control, [MarshalAs(UnmanagedType.Interface)] Object events, Int64 func, Int64 data)
		{
			if (control.InvokeRequired)
			{
				control.BeginInvoke(method, new object[] {events, func, data, IntPtr.Zero, IntPtr.Zero});
			}
			else
			{
				doSyncInvoke(events, func, data, IntPtr.Zero, IntPtr.Zero);
			}
		}

		private void doSyncInvoke(Object events, Int64 func, Int64 data, IntPtr ev, IntPtr ev2)
		{
			((ItcWinFormsInvoke)events).DoCall(func, data);
			// Decrement reference count
			Marshal.ReleaseComObject(events);
		}
		/// <summary>
		/// Signals ev before DoCall so SyncInvoke stops its one-second wait and waits on ev2
		/// instead. Exceptions from DoCall are swallowed, and ev2 is set afterwards in every case
		/// except the early return.
		/// </summary>
		private void doSyncInvoke2(Object op, Int64 func, Int64 data, IntPtr ev, IntPtr ev2)
		{
			if (ev != IntPtr.Zero && WaitForSingleObject(ev, 0) == UInt32.MaxValue)
			{
				return;
			}
			try
			{
				Object events = (op as ObjectProvider).GetObject();
				if (events != null)
				{
					if (ev != IntPtr.Zero)
					{
						SetEvent(ev);
					}
					((ItcWinFormsInvoke)events).DoCall(func, data);
				}
			}
			catch { }
			if (ev2 != IntPtr.Zero)
			{
				SetEvent(ev2);
			}

		}

		/// <summary>
		/// Needs the namespace-qualified name. Loaded assemblies are searched in GetAssemblies
		/// order and the first match wins. The result is null when no assembly defines the type or
		/// an exception occurs.
		/// </summary>
		public Type FindType(String TypeName)
		{			
			Type Result = null;
			try
			{
				AppDomain d = AppDomain.CurrentDomain;
				Assembly[] assms = d.GetAssemblies();
				foreach (Assembly a in assms)
				{
					Result = a.GetType(TypeName, false);
					if (Result != null)
						break;
				}
			}
			catch { }
			
			return Result;
		}

		/// <summary>
		/// Returns false only for an object whose type derives from Control and whose handle is not
		/// yet created. Null, other types, a missing Control type, an instance of exactly Control
		/// (not a subclass), or a missing property all give true.
		/// </summary>
		public Boolean IsValidObject([MarshalAs(UnmanagedType.IUnknown)] Object ObjectForValidation)
		{
			if (ObjectForValidation == null)
			{
				return true;
			}
			Type T;
			if ((T = FindType("System.Windows.Forms.Control")) == null)
				return true;

			if (!ObjectForValidation.GetType().IsSubclassOf(T))
				return true;

			PropertyInfo p = T.GetProperty("IsHandleCreated", BindingFlags.Public|BindingFlags.Instance);
			if (p == null)
				return true;
			
			return (Boolean) p.GetValue(ObjectForValidation, null);
		}
	}
}
