using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;

namespace Styx
{
	/// <summary>
	/// Provides serialization functionality.
	/// </summary>
	public static class Serialize
	{
		#region Serializers

		/// <summary>
		/// The list of all <see cref="ITypeSerializer"/>.
		/// </summary>
		static readonly Dictionary<Type, ITypeSerializer> _typeSerializers;

		/// <summary>
		/// The list of all <see cref="IGeneralSerializer"/>.
		/// </summary>
		static readonly List<IGeneralSerializer> _generalSerializers;

		/// <summary>
		/// The static constructor of the <see cref="Serialize"/> class.
		/// </summary>
		static Serialize ()
		{
			// Both tables must exist before LoadSerializers runs, because every serializer found
			// during the scan is added to them.
			_typeSerializers = new Dictionary<Type, ITypeSerializer>();
			_generalSerializers = new List<IGeneralSerializer>();
			
			// Assemblies already loaded are scanned first. The AssemblyLoad subscription then
			// covers any assembly loaded later, so a serializer becomes available as soon as its
			// assembly loads.
			LoadSerializers();
			AppDomain.CurrentDomain.AssemblyLoad += CurrentDomain_AssemblyLoad;
		}

		/// <summary>
		/// The method is called when a new assembly is loaded into the <see cref="AppDomain.CurrentDomain"/>.
		/// </summary>
		/// <param name="sender">An object that represents the sender of the event.</param>
		/// <param name="args">An object with event data.</param>
		static void CurrentDomain_AssemblyLoad (object sender, AssemblyLoadEventArgs args)
		{
			// Runs on whatever thread loads the assembly, which is why registration and lookup
			// lock the tables.
			LoadSerializersFromAssembly(args.LoadedAssembly);
		}

		/// <summary>
		/// The method gets all current loaded assemblies from the current <see cref="AppDomain"/> and tries to 
		/// load <see cref="ITypeSerializer"/> and <see cref="IGeneralSerializer"/> from the containted classes.
		/// </summary>
		internal static void LoadSerializers ()
		{
			Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
			for (int i = 0; i < assemblies.Length; i++)
			{
				LoadSerializersFromAssembly(assemblies[i]);
			}
		}

		/// <summary>
		/// Loads <see cref="ITypeSerializer"/> and <see cref="IGeneralSerializer"/> from the given <see cref="Assembly"/>.
		/// </summary>
		/// <param name="assembly">The assembly to find serializers.</param>
		static void LoadSerializersFromAssembly (Assembly assembly)
		{
			// Every type is checked for both interfaces independently. One class carrying both
			// attributes is registered in both tables.
			Type[] types = assembly.GetTypes();
			for (int i = 0; i < types.Length; i++)
			{
				// The interface is matched by simple name only, so any interface named
				// ITypeSerializer in any namespace passes this test. The cast after CreateInstance
				// then filters out classes that do not really implement it.
				if (types[i].GetInterface("ITypeSerializer") != null)
				{
					object[] attributes = types[i].GetCustomAttributes(typeof(TypeSerializerAttribute), false);
					if (attributes != null && attributes.Length > 0)
					{
						// Only the first attribute is used, so a class registers for exactly one
						// SupportedType.
						TypeSerializerAttribute attribute = (TypeSerializerAttribute)attributes[0];
						// Requires a public parameterless constructor.
						ITypeSerializer serializer = Activator.CreateInstance(types[i]) as ITypeSerializer;
						if (serializer != null)
						{
							// A second serializer for the same SupportedType makes
							// RegisterTypeSerializer throw, and the exception propagates out of
							// the scan.
							RegisterTypeSerializer(attribute.SupportedType, serializer);
						}
					}
				}

				if (types[i].GetInterface("IGeneralSerializer") != null)
				{
					object[] attributes = types[i].GetCustomAttributes(typeof(GeneralSerializerAttribute), false);
					if (attributes != null && attributes.Length > 0)
					{
						IGeneralSerializer serializer = Activator.CreateInstance(types[i]) as IGeneralSerializer;
						if (serializer != null)
						{
							RegisterGeneralSerializer(serializer);
						}
					}
				}
			}
		}

		/// <summary>
		/// Finds a serializer for the given <see cref="Type"/>.
		/// </summary>
		/// <param name="type">The type to find a serializer for.</param>
		/// <returns>An instance of <see cref="ITypeSerializer"/> or an instance of <see cref="IGeneralSerializer"/>.</returns>
		static object FindSerializer (Type type)
		{
			// A serializer registered for the exact type takes precedence over every general
			// serializer.
			lock (_typeSerializers)
			{
				if (_typeSerializers.ContainsKey(type))
				{
					return _typeSerializers[type];
				}
			}

			lock (_generalSerializers)
			{
				// General serializers are tried in registration order, and the first one that
				// accepts the type wins. The lock is held while IsTypeSupported runs.
				foreach (IGeneralSerializer generalSerializer in _generalSerializers)
				{
					if (generalSerializer.IsTypeSupported(type))
					{
						return generalSerializer;
					}
				}
			}

			// Callers treat null as "unsupported" and throw ArgumentException.
			return null;
		}

		/// <summary>
		/// Registers a new <see cref="ITypeSerializer"/> for a specific <see cref="Type"/>.
		/// </summary>
		/// <param name="type">The type of value must be supported by the <see cref="ITypeSerializer"/>.</param>
		/// <param name="serializer">The <see cref="ITypeSerializer"/> to register.</param>
		/// <exception cref="ArgumentNullException"><paramref name="type"/> is null -or- <paramref name="serializer"/> is null.</exception>
		/// <exception cref="ArgumentException">An <see cref="ITypeSerializer"> has already been registered for the given <paramref name="type"/>.</exception>
		public static void RegisterTypeSerializer (Type type, ITypeSerializer serializer)
		{
			if (type == null)
			{
				throw new ArgumentNullException("type");
			}
			if (serializer == null)
			{
				throw new ArgumentNullException("serializer");
			}

			lock (_typeSerializers)
			{
				// Registration is first-come. An existing entry is never replaced.
				if (_typeSerializers.ContainsKey(type))
				{
					throw new ArgumentException(string.Format(Properties.Resources.Tmp_TypeSerializerHasAlredyBeenRegistered, type.FullName), "serializer");
				}

				_typeSerializers.Add(type, serializer);
			}
		}

		/// <summary>
		/// Registers a new <see cref="IGeneralSerializer"/>.
		/// </summary>
		/// <param name="serializer">The <see cref="IGeneralSerializer"/> to register.</param>
		/// <exception cref="ArgumentNullException"><paramref name="serializer"/> is null.</exception>
		public static void RegisterGeneralSerializer (IGeneralSerializer serializer)
		{
			if (serializer == null)
			{
				throw new ArgumentNullException("serializer");
			}

			lock (_generalSerializers)
			{
				// Duplicates are not rejected. Adding the same instance twice only makes it appear
				// twice in the search order.
				_generalSerializers.Add(serializer);
			}
		}

		#endregion

		#region ValueTo... and ValueFrom... methods

		/// <summary>
		/// Converts the specified <paramref name="value"/> to an array.
		/// </summary>
		/// <param name="value">The value to serialize.</param>
		/// <returns>An array that contains the serialized representation of the <paramref name="value"/>.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
		/// <exception cref="Exception">Could not serialize the given value.</exception>
		public static byte[] ValueToArray<T> (T value)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				ValueToStream<T>(stream, value);
				// ToArray copies only the bytes written, not the stream's spare capacity.
				return stream.ToArray();
			}
		}

		/// <summary>
		/// Converts an array to the specified type.
		/// </summary>
		/// <typeparam name="T">Specifies the type of the value to deserialize.</typeparam>
		/// <param name="array">Contains the serialized representation of an object of type <typeparamref name="T"/>.</param>
		/// <returns>Returns a new instance of <typeparamref name="T"/>.</returns>
		public static T ValueFromArray<T> (byte[] array)
		{
			// The stream is read-only, and the caller's array is wrapped rather than copied.
			using (MemoryStream stream = new MemoryStream(array, false))
			{
				return ValueFromStream<T>(stream);
			}
		}

		/// <summary>
		/// Converts an array to the specified type.
		/// </summary>
		/// <typeparam name="T">Specifies the type of the value to deserialize.</typeparam>
		/// <param name="array">Contains the serialized representation of an object of type <typeparamref name="T"/>.</param>
		/// <param name="value">An instance of type <typeparamref name="T"/>.</param>
		public static void ValueFromArray<T> (byte[] array, T value)
			where T : class
		{
			using (MemoryStream stream = new MemoryStream(array, false))
			{
				ValueFromStream<T>(stream, value);
			}
		}

		/// <summary>
		/// Writes the specified value to stream.
		/// </summary>
		/// <typeparam name="T">Specifies the type of the value to serialize.</typeparam>
		/// <param name="stream">The <see cref="Stream"/> to write the serialized representation of the <paramref name="value"/> to.</param>
		/// <param name="value">The value to serialize.</param>
		/// <exception cref="ArgumentException"><paramref name="value"/> is not supported.</exception>
		/// <exception cref="NullReferenceException"><paramref name="value"/> is null.</exception>
		/// <exception cref="Exception">Could not serialize the given value.</exception>
		public static void ValueToStream<T> (Stream stream, T value)
		{
			TypeToStream(stream, typeof(T), value);
		}

		/// <summary>
		/// Reads a value from a stream.
		/// </summary>
		/// <typeparam name="T">Specifies the type of the value to deserialize.</typeparam>
		/// <param name="stream">The <see cref="Stream"/> to read the serialized representation of the value to deserialize from.</param>
		/// <returns>Returns the deserialized value of type <typeparamref name="T"/>.</returns>
		/// <exception cref="ArgumentException"><paramref name="type"/> is not supported.</exception>
		public static T ValueFromStream<T> (Stream stream)
		{
			return (T)TypeFromStream(stream, typeof(T));
		}

		/// <summary>
		/// Reads a value from a stream.
		/// </summary>
		/// <typeparam name="T">Specifies the type of the value to deserialize.</typeparam>
		/// <param name="stream">The <see cref="Stream"/> to read the serialized representation of the value to deserialize from.</param>
		/// <param name="value">An instance of type <typeparamref name="T"/>.</param>
		/// <exception cref="ArgumentException"><paramref name="type"/> is not supported.</exception>
		public static void ValueFromStream<T> (Stream stream, T value)
			where T : class
		{
			// With AllowNullValues, every reference value is preceded by a one-byte presence flag.
			// The flag must be consumed here before the payload, exactly as TypeToStream writes
			// it. A "no value" flag is only acceptable when the caller passed no instance to fill.
			if (SerializationContext.Current.AllowNullValues && !HasValueFromStream(stream))
			{
				if (value != null)
				{
					throw new Exception();
				}

				return;
			}

			// Filling in place needs an existing instance. Without AllowNullValues there is no
			// flag, so a null instance cannot be represented here.
			if (value == null)
			{
				throw new ArgumentNullException("value");
			}

			// Case is ISerializable.
			if (value is ISerializable)
			{
				((ISerializable)value).FromStream(stream);
				return;
			}

			// Case is IList.
			if (value is IList)
			{
				// The list is cleared first, so the result holds only the deserialized items. The
				// element type comes from T's first generic argument, not from the items already
				// in the list.
				IList list = (IList)value;
				list.Clear();

				int count = Int32FromStream(stream);
				for (int i = 0; i < count; i++)
				{
					// The elements are written with their runtime types but read back with the
					// declared element type. The two must encode identically.
					list.Add(TypeFromStream(stream, typeof(T).GetGenericArguments()[0]));
				}
				return;
			}

			// Case is IDictionary.
			if (value is IDictionary)
			{
				IDictionary dictionary = (IDictionary)value;
				dictionary.Clear();

				int count = Int32FromStream(stream);
				for (int i = 0; i < count; i++)
				{
					// Each entry is stored as its key followed by its value. Add throws on a
					// duplicate key.
					dictionary.Add(
						TypeFromStream(stream, typeof(T).GetGenericArguments()[0]),
						TypeFromStream(stream, typeof(T).GetGenericArguments()[1]));
				}
				return;
			}
				
			// Case is Queue<>.
			if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Queue<>))
			{
				// Queue<>, Stack<>, HashSet<> and LinkedList<> implement no non-generic interface
				// with Clear/Add, so their members are found and invoked by reflection.
				MethodInfo method = typeof(T).GetMethod("Clear");
				method.Invoke(value, new object[0]);

				method = typeof(T).GetMethod("Enqueue");
				int count = Int32FromStream(stream);
				for (int i = 0; i < count; i++)
				{
					method.Invoke(value, new object[] { TypeFromStream(stream, typeof(T).GetGenericArguments()[0]) });
				}
				return;
			}

			// Case is Stack<>.
			if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(Stack<>))
			{
				MethodInfo method = typeof(T).GetMethod("Clear");
				method.Invoke(value, new object[0]);

				method = typeof(T).GetMethod("Push");
				int count = Int32FromStream(stream);
				// The stack was written top first, so its items are pushed back bottom first.
				List<object> items = new List<object>();
				for (int i = 0; i < count; i++)
				{
					items.Add(TypeFromStream(stream, typeof(T).GetGenericArguments()[0]));
				}
				for (int i = items.Count - 1; i >= 0; i--)
				{
					method.Invoke(value, new object[] { items[i] });
				}
				return;
			}

			// Case is HashSet<>.
			if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(HashSet<>))
			{
				MethodInfo method = typeof(T).GetMethod("Clear");
				method.Invoke(value, new object[0]);

				// The parameter types are given because Add and AddLast have overloads. Without
				// them, GetMethod would report an ambiguous match.
				method = typeof(T).GetMethod("Add", new Type[] { typeof(T).GetGenericArguments()[0] });
				int count = Int32FromStream(stream);
				for (int i = 0; i < count; i++)
				{
					method.Invoke(value, new object[] { TypeFromStream(stream, typeof(T).GetGenericArguments()[0]) });
				}
				return;
			}

			// Case is LinkedList<>.
			if (typeof(T).IsGenericType && typeof(T).GetGenericTypeDefinition() == typeof(LinkedList<>))
			{
				MethodInfo method = typeof(T).GetMethod("Clear");
				method.Invoke(value, new object[0]);

				// AddLast is overloaded (it takes T or LinkedListNode<T>), so the element type
				// selects the right overload.
				method = typeof(T).GetMethod("AddLast", new Type[] { typeof(T).GetGenericArguments()[0] });
				int count = Int32FromStream(stream);
				for (int i = 0; i < count; i++)
				{
					method.Invoke(value, new object[] { TypeFromStream(stream, typeof(T).GetGenericArguments()[0]) });
				}
				return;
			}

			throw new ArgumentException(Properties.Resources.Msg_UnsupportedReferenceType);
		}

		/// <summary>
		/// Serializes the specified value to stream.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to serialize the value to.</param>
		/// <param name="type">The <see cref="Type"/> of the <paramref name="value"/>.</param>
		/// <param name="value">The value to serialize.</param>
		/// <exception cref="ArgumentNullException"><paramref name="type"/> is null.</exception>
		/// <exception cref="ArgumentException"><paramref name="value"/> is not supported.</exception>
		static void TypeToStream (Stream stream, Type type, object value)
		{
			// Without AllowNullValues no presence flag is written, so a null value cannot be
			// encoded at all.
			if (!SerializationContext.Current.AllowNullValues && value == null)
			{
				throw new NullReferenceException(Properties.Resources.Msg_ValueCanNotBeNull);
			}

			if (type.IsValueType)
			{
				// A non-null Nullable<T> is boxed as a plain T, so after the flag the is-checks
				// below see the underlying type. A null Nullable<T> writes only the flag byte 0.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>) && SerializationContext.Current.AllowNullValues)
				{
					if (!HasValueToStream(stream, value))
					{
						return;
					}
				}

				// The order of these checks must match TypeFromStream, because the stream carries
				// no type tags. The reader can only succeed if it picks the same encoding.
				if (value is bool)
				{
					BooleanToStream(stream, (bool)value);
					return;
				}
				if (value is sbyte)
				{
					SByteToStream(stream, (sbyte)value);
					return;
				}
				if (value is byte)
				{
					ByteToStream(stream, (byte)value);
					return;
				}
				if (value is short)
				{
					Int16ToStream(stream, (short)value);
					return;
				}
				if (value is ushort)
				{
					UInt16ToStream(stream, (ushort)value);
					return;
				}
				if (value is int)
				{
					Int32ToStream(stream, (int)value);
					return;
				}
				if (value is uint)
				{
					UInt32ToStream(stream, (uint)value);
					return;
				}
				if (value is long)
				{
					Int64ToStream(stream, (long)value);
					return;
				}
				if (value is ulong)
				{
					UInt64ToStream(stream, (ulong)value);
					return;
				}
				if (value is float)
				{
					SingleToStream(stream, (float)value);
					return;
				}
				if (value is double)
				{
					DoubleToStream(stream, (double)value);
					return;
				}
				if (value is decimal)
				{
					DecimalToStream(stream, (decimal)value);
					return;
				}
				if (value is DateTime)
				{
					DateTimeToStream(stream, (DateTime)value);
					return;
				}
				if (value is TimeSpan)
				{
					TimeSpanToStream(stream, (TimeSpan)value);
					return;
				}
				if (value is Guid)
				{
					GuidToStream(stream, (Guid)value);
					return;
				}
				// Enums are tested after the primitives. A boxed enum is not "is int", so it never
				// reaches the integer branches.
				if (value is Enum)
				{
					EnumToStream(stream, (Enum)value);
					return;
				}

				// Case is ISerializable;
				if (value is ISerializable)
				{
					((ISerializable)value).ToStream(stream);
					return;
				}
				object o = FindSerializer(type);
				if (o is ITypeSerializer)
				{
					((ITypeSerializer)o).ValueToStream(stream, value);
					return;
				}
				// FindSerializer already checked IsTypeSupported for general serializers. The
				// repeated check only makes sure a non-matching result is not used.
				if (o is IGeneralSerializer && ((IGeneralSerializer)o).IsTypeSupported(type))
				{
					((IGeneralSerializer)o).ValueToStream(stream, type, value);
					return;
				}
				throw new ArgumentException(Properties.Resources.Msg_UnsupportedValueType);
			}
			else
			{
				// Reference types always get the presence flag when AllowNullValues is on, even
				// for non-null values: byte 1, then the payload.
				if (SerializationContext.Current.AllowNullValues && !HasValueToStream(stream, value))
				{
					return;
				}

				// Case is EventArgs.
				if (type == typeof(EventArgs))
				{
					// EventArgs carries no data. Only the presence flag (if any) is written, and
					// the reader returns EventArgs.Empty.
					return;
				}

				// Case is ISerializable;
				if (value is ISerializable)
				{
					((ISerializable)value).ToStream(stream);
					return;
				}
					
				// Case is array.
				if (type.IsArray)
				{
					ArrayToStream(stream, (Array)value);
					return;
				}

				// Case is Version.
				if (value is Version)
				{
					VersionToStream(stream, (Version)value);
					return;
				}

				// Case is string.
				if (value is string)
				{
					StringToStream(stream, (string)value);
					return;
				}

				// Case is X509Certificate.
				if (value is X509Certificate)
				{
					CertificateToStream(stream, (X509Certificate)value);
					return;
				}

				// Case is IList or IDictionary.
				if (value is IList)
				{
					ListToStream(stream, (IList)value);
					return;
				}
				if (value is IDictionary)
				{
					DictionaryToStream(stream, (IDictionary)value);
					return;
				}

				// Case is Queue<>, Stack<>, HashSet<> or LinkedList<>.
				if (type.IsGenericType && value is System.Collections.ICollection)
				{
					System.Collections.ICollection collection = (System.Collections.ICollection)value;
					Int32ToStream(stream, collection.Count);
					foreach (var item in collection)
					{
						TypeToStream(stream, item.GetType(), item);
					}
					return;
				}

				// HashSet<> does not implement non-generic ICollection, so it needs its own
				// branch. Count is read by reflection because the element type is unknown here.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
				{
					PropertyInfo property = value.GetType().GetProperty("Count");
					int count = (int)property.GetValue(value, new object[0]);
					Int32ToStream(stream, count);
					foreach (var item in (System.Collections.IEnumerable)value)
					{
						TypeToStream(stream, item.GetType(), item);
					}
					return;
				}

				object serializer = FindSerializer(type);
				if (serializer is ITypeSerializer)
				{
					((ITypeSerializer)serializer).ValueToStream(stream, value);
					return;
				}

				if (serializer is IGeneralSerializer && ((IGeneralSerializer)serializer).IsTypeSupported(type))
				{
					((IGeneralSerializer)serializer).ValueToStream(stream, type, value);
					return;
				}

				throw new ArgumentException(Properties.Resources.Msg_UnsupportedReferenceType);
			}
		}

		/// <summary>
		/// Deserializes a value from stream.
		/// </summary>
		/// <param name="stream">The <see cref="Stream"/> to deserialize the value from.</param>
		/// <param name="type">The <see cref="Type"/> of the value.</param>
		/// <returns>Returns the deserialized value.</returns>
		/// <exception cref="ArgumentException"><paramref name="type"/> is not supported.</exception>
		static object TypeFromStream(Stream stream, Type type)
		{
			if (type.IsValueType)
			{
				// The presence flag is only read for Nullable<T>. Plain value types never carry
				// one, matching the writer.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
				{
					if (SerializationContext.Current.AllowNullValues && !HasValueFromStream(stream))
					{
						return null;
					}

					// After the flag, the underlying T is decoded exactly as if it were not
					// nullable.
					type = type.GetGenericArguments()[0];
				}

				if (type == typeof(bool))
				{
					return BooleanFromStream(stream);
				}
				if (type == typeof(sbyte))
				{
					return SByteFromStream(stream);
				}
				if (type == typeof(byte))
				{
					return ByteFromStream(stream);
				}
				if (type == typeof(short))
				{
					return Int16FromStream(stream);
				}
				if (type == typeof(ushort))
				{
					return UInt16FromStream(stream);
				}
				if (type == typeof(int))
				{
					return Int32FromStream(stream);
				}
				if (type == typeof(uint))
				{
					return UInt32FromStream(stream);
				}
				if (type == typeof(long))
				{
					return Int64FromStream(stream);
				}
				if (type == typeof(ulong))
				{
					return UInt64FromStream(stream);
				}
				if (type == typeof(float))
				{
					return SingleFromStream(stream);
				}
				if (type == typeof(double))
				{
					return DoubleFromStream(stream);
				}
				if (type == typeof(decimal))
				{
					return DecimalFromStream(stream);
				}
				if (type == typeof(DateTime))
				{
					return DateTimeFromStream(stream);
				}
				if (type == typeof(TimeSpan))
				{
					return TimeSpanFromStream(stream);
				}
				if (type == typeof(Guid))
				{
					return GuidFromStream(stream);
				}
				// EnumFromStream needs the concrete enum type to pick the width of the underlying
				// integer.
				if (type.IsSubclassOf(typeof(Enum)))
				{
					return EnumFromStream(stream, type);
				}
				if (type.GetInterface("ISerializable") != null)
				{
					// Value types always have a default constructor, so CreateInstance cannot fail
					// for lack of one. FromStream then fills the boxed copy, and that box is
					// returned.
					object value2 = Activator.CreateInstance(type);
					((ISerializable)value2).FromStream(stream);
					return value2;
				}
				object o2 = FindSerializer(type);
				if (o2 is ITypeSerializer)
				{
					return ((ITypeSerializer)o2).ValueFromStream(stream);
				}
				if (o2 is IGeneralSerializer && ((IGeneralSerializer)o2).IsTypeSupported(type))
				{
					return ((IGeneralSerializer)o2).ValueFromStream(stream, type);
				}
				throw new ArgumentException(Properties.Resources.Msg_UnsupportedValueType);
			}
			else
			{
				// This flag must match the one written by TypeToStream's reference branch. Reading
				// with a different AllowNullValues setting shifts every following field by one
				// byte.
				if (SerializationContext.Current.AllowNullValues && !HasValueFromStream(stream))
				{
					return null;
				}

				// Case is EventArgs.
				if (type == typeof(EventArgs))
				{
					return EventArgs.Empty;
				}

				// Case is array.
				if (type.IsArray)
				{
					return ArrayFromStream(stream, type.GetElementType());
				}

				// Case is Version.
				if (type == typeof(Version))
				{
					return VersionFromStream(stream);
				}

				// Case is string.
				if (type == typeof(string))
				{
					return StringFromStream(stream);
				}

				// Case is X509Certificate.
				if (type == typeof(X509Certificate))
				{
					return CertificateFromStream(stream);
				}

				// Case is IList.
				if (type.GetInterface("IList") != null)
				{
					// The concrete type must have a public parameterless constructor and be
					// generic. The element type is taken from its first generic argument.
					IList list = (IList)Activator.CreateInstance(type);
					int count = Int32FromStream(stream);
					for (int i = 0; i < count; i++)
					{
						list.Add(TypeFromStream(stream, type.GetGenericArguments()[0]));
					}
					return list;
				}

				// Case is IDictionary.
				if (type.GetInterface("IDictionary") != null)
				{
					IDictionary dictionary = (IDictionary)Activator.CreateInstance(type);
					int count = Int32FromStream(stream);
					for (int i = 0; i < count; i++)
					{
						dictionary.Add(
						TypeFromStream(stream, type.GetGenericArguments()[0]),
						TypeFromStream(stream, type.GetGenericArguments()[1]));
					}
					return dictionary;
				}

				// Case is Queue<>.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Queue<>))
				{
					MethodInfo method = type.GetMethod("Enqueue");
					object value = Activator.CreateInstance(type);
					int count = Int32FromStream(stream);
					for (int i = 0; i < count; i++)
					{
						method.Invoke(value, new object[] { TypeFromStream(stream, type.GetGenericArguments()[0]) });
					}
					return value;
				}

				// Case is Stack<>.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Stack<>))
				{
					MethodInfo method = type.GetMethod("Push");
					object value = Activator.CreateInstance(type);
					int count = Int32FromStream(stream);
					// The stack was written top first, so its items are pushed back bottom first.
					List<object> items = new List<object>();
					for (int i = 0; i < count; i++)
					{
						items.Add(TypeFromStream(stream, type.GetGenericArguments()[0]));
					}
					for (int i = items.Count - 1; i >= 0; i--)
					{
						method.Invoke(value, new object[] { items[i] });
					}
					return value;
				}

				// Case is HashSet<>.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(HashSet<>))
				{
					MethodInfo method = type.GetMethod("Add", new Type[] { type.GetGenericArguments()[0] });
					object value = Activator.CreateInstance(type);
					int count = Int32FromStream(stream);
					for (int i = 0; i < count; i++)
					{
						method.Invoke(value, new object[] { TypeFromStream(stream, type.GetGenericArguments()[0]) });
					}
					return value;
				}

				// Case is LinkedList<>.
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(LinkedList<>))
				{
					MethodInfo method = type.GetMethod("AddLast", new Type[] { type.GetGenericArguments()[0] });
					object value = Activator.CreateInstance(type);
					int count = Int32FromStream(stream);
					for (int i = 0; i < count; i++)
					{
						method.Invoke(value, new object[] { TypeFromStream(stream, type.GetGenericArguments()[0]) });
					}
					return value;
				}

				// Case is ISerializable.
				if (type.GetInterface("ISerializable") != null)
				{
					object value = Activator.CreateInstance(type);
					((ISerializable)value).FromStream(stream);
					return value;
				}

				object o = FindSerializer(type);
				if (o is ITypeSerializer)
				{
					return ((ITypeSerializer)o).ValueFromStream(stream);
				}
				if (o is IGeneralSerializer && ((IGeneralSerializer)o).IsTypeSupported(type))
				{
					return ((IGeneralSerializer)o).ValueFromStream(stream, type);
				}

				throw new ArgumentException(Properties.Resources.Msg_UnsupportedReferenceType);
			}
		}

		/// <summary>
		/// TypeToStream method for arrays.
		/// </summary>
		/// <param name="stream">The stream to serialize the array to.</param>
		/// <param name="array">The array to serialize.</param>
		/// <exception cref="ArgumentException"><paramref name="array"/> is an <see cref="Object"/> array.</exception>
		static void ArrayToStream (Stream stream, Array array)
		{
			// An object[] is rejected because the reader rebuilds elements from the declared
			// element type, and object carries no encoding of its own.
			if (array.GetType() == typeof(object[]))
			{
				throw new ArgumentException(Properties.Resources.Msg_CanNotSerializeObjectArray);
			}

			// Layout: Int32 element count, then each element encoded with the declared element
			// type. For example, int[] {1, 2} becomes 12 bytes: count 2, then the two Int32
			// values.
			Int32ToStream(stream, array.Length);
			foreach (var item in array)
			{
				// Null elements get a presence flag only when AllowNullValues is on. Otherwise the
				// null check in TypeToStream throws.
				TypeToStream(stream, array.GetType().GetElementType(), item);
			}
		}

		/// <summary>
		/// TypeToStream method for lists.
		/// </summary>
		/// <param name="stream">The stream to serialize the list to.</param>
		/// <param name="list">The list to serialize.</param>
		static void ListToStream (Stream stream, IList list)
		{
			Int32ToStream(stream, list.Count);
			foreach (object obj in list)
			{
				// Each item is encoded by its own runtime type, so a null item cannot be encoded
				// here.
				TypeToStream(stream, obj.GetType(), obj);
			}
		}

		/// <summary>
		/// TypeToStream method for dictionaries.
		/// </summary>
		/// <param name="stream">The stream to serialize the dictionary to.</param>
		/// <param name="dictionary">The dictionary to serialize.</param>
		static void DictionaryToStream (Stream stream, IDictionary dictionary)
		{
			Int32ToStream(stream, dictionary.Count);
			foreach (DictionaryEntry entry in dictionary)
			{
				// The key is written before its value. The readers depend on this order.
				TypeToStream(stream, entry.Key.GetType(), entry.Key);
				TypeToStream(stream, entry.Value.GetType(), entry.Value);
			}
		}

		/// <summary>
		/// Writes 1 for a present value and 0 for null, and returns the same answer so the caller
		/// can stop after a null.
		/// </summary>
		static bool HasValueToStream (Stream stream, object value)
		{
			bool hasValue = value != null;
			BooleanToStream(stream, hasValue);
			return hasValue;
		}

		static object ArrayFromStream (Stream stream, Type elementType)
		{
			int count = Int32FromStream(stream);
			// Rejects a count larger than the remaining bytes before allocating, so a corrupted
			// count cannot request a huge array. The stream must support Length and Position.
			CheckLength(stream, count);

			Array array = Array.CreateInstance(elementType, count);
			for (int i = 0; i < count; i++)
			{
				array.SetValue(TypeFromStream(stream, elementType), i);
			}
			return array;
		}

		static bool HasValueFromStream (Stream stream)
		{
			return BooleanFromStream(stream);
		}

		/// <summary>
		/// Compares a count with the bytes left. For strings and certificates the count is a byte
		/// count. For arrays it is an element count, which only gives a lower bound.
		/// </summary>
		static void CheckLength (Stream stream, int length)
		{
			if (stream.Length - stream.Position < length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
		}

		#endregion

		#region Types

		static void BooleanToStream (Stream stream, bool value)
		{
			// Exactly one byte: 1 for true, 0 for false.
			stream.WriteByte(value ? (byte)1 : (byte)0);
		}

		static void SByteToStream (Stream stream, sbyte value)
		{
			stream.WriteByte((byte)value);
		}

		static void Int16ToStream (Stream stream, short value)
		{
			// BitConverter yields host byte order. The buffer is reversed when big-endian output
			// is requested, and the readers apply the same reversal.
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}
	
		static void Int32ToStream (Stream stream, int value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void Int64ToStream (Stream stream, long value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void ByteToStream (Stream stream, byte value)
		{
			stream.WriteByte(value);
		}

		static void UInt16ToStream (Stream stream, ushort value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void UInt32ToStream (Stream stream, uint value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void UInt64ToStream (Stream stream, ulong value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void SingleToStream (Stream stream, float value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void DoubleToStream (Stream stream, double value)
		{
			byte[] serializedData = BitConverter.GetBytes(value);
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(serializedData);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void DecimalToStream (Stream stream, decimal value)
		{
			// A decimal is written as the four Int32 words from GetBits, which makes 16 bytes,
			// each word in the configured byte order.
			int[] parts = Decimal.GetBits(value);
			foreach (int part in parts)
			{
				Int32ToStream(stream, part);
			}
		}

		static void DateTimeToStream (Stream stream, DateTime value)
		{
			// Only Ticks are stored. DateTimeKind is lost, and values read back have Kind
			// Unspecified.
			Int64ToStream(stream, value.Ticks);
		}

		static void TimeSpanToStream (Stream stream, TimeSpan value)
		{
			Int64ToStream(stream, value.Ticks);
		}

		static void GuidToStream (Stream stream, Guid value)
		{
			// ToByteArray stores the first three GUID fields little-endian. For any other
			// UuidForm, reversing the 4-, 2- and 2-byte groups puts those fields in big-endian
			// order. The last 8 bytes are never touched.
			byte[] serializedData = value.ToByteArray();
			if (SerializationContext.Current.UuidForm != UuidForm.Microsoft)
			{
				Array.Reverse(serializedData, 0, 4);
				Array.Reverse(serializedData, 4, 2);
				Array.Reverse(serializedData, 6, 2);
			}
			stream.Write(serializedData, 0, serializedData.Length);
		}

		static void VersionToStream (Stream stream, Version value)
		{
			// Build and Revision are -1 when unset, so Version(1, 2) is written as 1, 2, -1, -1.
			// VersionFromStream turns that back into a two-part Version, and 1, 2, 3, -1 into a
			// three-part one.
			Int32ToStream(stream, value.Major);
			Int32ToStream(stream, value.Minor);
			Int32ToStream(stream, value.Build);
			Int32ToStream(stream, value.Revision);
		}

		static void StringToStream (Stream stream, string value)
		{
			// The length prefix counts encoded bytes, not characters. In UTF-8, "é" is length 2.
			byte[] buffer = SerializationContext.Current.Encoding.GetBytes(value);
			Int32ToStream(stream, buffer.Length);
			stream.Write(buffer, 0, buffer.Length);
		}

		static void CertificateToStream (Stream stream, X509Certificate certificate)
		{
			// Only the public certificate in DER form is exported. No private key is stored.
			byte[] buffer = certificate.Export(X509ContentType.Cert);
			Int32ToStream(stream, buffer.Length);
			stream.Write(buffer, 0, buffer.Length);
		}

		static void EnumToStream (Stream stream, Enum obj)
		{
			// value__ is the instance field that holds an enum's underlying integer. The type code
			// picks its width, so a byte-based enum takes 1 byte and a long-based enum takes 8.
			FieldInfo value_info = obj.GetType().GetField("value__");
			EnumConverter converter = new EnumConverter(obj.GetType());
			switch (obj.GetTypeCode())
			{
				case TypeCode.Byte:
					ByteToStream(stream, (byte)value_info.GetValue(obj));
					break;
				case TypeCode.SByte:
					SByteToStream(stream, (sbyte)value_info.GetValue(obj));
					break;
				case TypeCode.Int16:
					Int16ToStream(stream, (short)value_info.GetValue(obj));
					break;
				case TypeCode.UInt16:
					UInt16ToStream(stream, (ushort)value_info.GetValue(obj));
					break;
				case TypeCode.Int32:
					Int32ToStream(stream, (int)value_info.GetValue(obj));
					break;
				case TypeCode.UInt32:
					UInt32ToStream(stream, (uint)value_info.GetValue(obj));
					break;
				case TypeCode.Int64:
					Int64ToStream(stream, (long)value_info.GetValue(obj));
					break;
				case TypeCode.UInt64:
					UInt64ToStream(stream, (ulong)value_info.GetValue(obj));
					break;
				default:
					throw new Exception(Properties.Resources.Msg_UnknownEnumBaseTypeCanNotSaveIt);
			}
		}

		static bool BooleanFromStream (Stream stream)
		{
			byte[] buffer = new byte[1];
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}

			// Any non-zero byte is read as true.
			return buffer[0] == 0 ? false : true;
		}

		static sbyte SByteFromStream (Stream stream)
		{
			byte[] buffer = new byte[1];
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}

			return (sbyte)buffer[0];
		}

		static short Int16FromStream (Stream stream)
		{
			// GetBytes((short)0) only sizes the buffer to two bytes. Its contents are overwritten
			// by Read.
			byte[] buffer = BitConverter.GetBytes((short)0);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToInt16(buffer, 0);
		}

		static int Int32FromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes((int)0);
			// A single Read may return fewer bytes than requested on some streams. Any short read
			// is treated as end of data.
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToInt32(buffer, 0);
		}

		static long Int64FromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes((long)0);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToInt64(buffer, 0);
		}

		static byte ByteFromStream (Stream stream)
		{
			byte[] buffer = new byte[1];
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}

			return (byte)buffer[0];
		}

		static ushort UInt16FromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes((ushort)0);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToUInt16(buffer, 0);
		}

		static uint UInt32FromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes((uint)0);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToUInt32(buffer, 0);
		}

		static ulong UInt64FromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes((ulong)0);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToUInt64(buffer, 0);
		}

		static float SingleFromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes(float.MinValue);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToSingle(buffer, 0);
		}

		static double DoubleFromStream (Stream stream)
		{
			byte[] buffer = BitConverter.GetBytes((double)double.MinValue);
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			if (SerializationContext.Current.ByteOrder == ByteOrder.BigEndian)
			{
				Array.Reverse(buffer);
			}

			return BitConverter.ToDouble(buffer, 0);
		}

		static decimal DecimalFromStream (Stream stream)
		{
			// GetBits(MinValue) only supplies a four-element array. All four entries are
			// overwritten from the stream.
			int[] parts = Decimal.GetBits(decimal.MinValue);
			for (int i = 0; i < parts.Length; i++)
			{
				parts[i] = Int32FromStream(stream);
			}

			// The Decimal(int[]) constructor validates the scale and flags word, so corrupted
			// input throws instead of producing a wrong value.
			return new Decimal(parts);
		}

		static DateTime DateTimeFromStream (Stream stream)
		{
			return new DateTime(Int64FromStream(stream));
		}

		static TimeSpan TimeSpanFromStream (Stream stream)
		{
			return new TimeSpan(Int64FromStream(stream));
		}

		static Guid GuidFromStream (Stream stream)
		{
			// Guid.Empty.ToByteArray() provides a 16-byte buffer, which is then filled from the
			// stream.
			byte[] buffer = Guid.Empty.ToByteArray();
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}
			// The same group reversal as in GuidToStream undoes itself, restoring the layout the
			// Guid(byte[]) constructor expects.
			if (SerializationContext.Current.UuidForm != UuidForm.Microsoft)
			{
				Array.Reverse(buffer, 0, 4);
				Array.Reverse(buffer, 4, 2);
				Array.Reverse(buffer, 6, 2);
			}

			return new Guid(buffer);
		}

		static Version VersionFromStream (Stream stream)
		{
			int versionMajor = Int32FromStream(stream);
			int versionMinor = Int32FromStream(stream);
			int versionBuild = Int32FromStream(stream);
			int versionRevision = Int32FromStream(stream);
			// A negative Build or Revision marks a version written with only two or three parts.
			// Those cannot be passed to the four-argument constructor, which rejects negative
			// components.
			if (versionBuild < 0)
			{
				return new Version(versionMajor, versionMinor);
			}
			if (versionRevision < 0)
			{
				return new Version(versionMajor, versionMinor, versionBuild);
			}
			return new Version(versionMajor, versionMinor, versionBuild, versionRevision);
		}

		static string StringFromStream (Stream stream)
		{
			int count = Int32FromStream(stream);
			CheckLength(stream, count);
			byte[] buffer = new byte[count];
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}

			// Decoding must use the same Encoding as writing, because the prefix is a byte count
			// for that encoding.
			return SerializationContext.Current.Encoding.GetString(buffer);
		}

		static X509Certificate CertificateFromStream (Stream stream)
		{
			int count = Int32FromStream(stream);
			CheckLength(stream, count);
			byte[] buffer = new byte[count];
			int l = stream.Read(buffer, 0, buffer.Length);
			if (l < buffer.Length)
			{
				throw new IOException(Properties.Resources.Msg_CanNotReadAllBytes);
			}

			return new X509Certificate(buffer);
		}

		static object EnumFromStream (Stream stream, Type type)
		{
			// The enum is created as a box holding zero. SetValue then writes the underlying
			// integer into that same box, which is returned.
			Enum value = (Enum)Activator.CreateInstance(type);
			FieldInfo value_info = type.GetField("value__");
			EnumConverter converter = new EnumConverter(type);
			// Type.GetTypeCode on an enum type reports its underlying integer type. The bytes
			// consumed must match the width EnumToStream wrote.
			switch (Type.GetTypeCode(type))
			{
				case TypeCode.Byte:
					value_info.SetValue(value, ByteFromStream(stream));
					break;
				case TypeCode.SByte:
					value_info.SetValue(value, SByteFromStream(stream));
					break;
				case TypeCode.Int16:
					value_info.SetValue(value, Int16FromStream(stream));
					break;
				case TypeCode.UInt16:
					value_info.SetValue(value, UInt16FromStream(stream));
					break;
				case TypeCode.Int32:
					value_info.SetValue(value, Int32FromStream(stream));
					break;
				case TypeCode.UInt32:
					value_info.SetValue(value, UInt32FromStream(stream));
					break;
				case TypeCode.Int64:
					value_info.SetValue(value, Int64FromStream(stream));
					break;
				case TypeCode.UInt64:
					value_info.SetValue(value, UInt64FromStream(stream));
					break;
				default:
					throw new Exception(Properties.Resources.Msg_UnknownBaseTypeCanNotRestoreIt);
			}
			return value;
		}
		#endregion
	}
}
