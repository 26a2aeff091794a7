using System;
using System.Collections.Generic;

using Styx.Testing.Properties;

/*
 * --------------------------------------------------------------------------------------------------------
 * Styx.Testing.Assert
 * --------------------------------------------------------------------------------------------------------
 * Description:
 * Fires exceptions when the assertions expected are not matched.
 * Used by testing, but easy to hook and use for GUI stuff too.
 * Inspired by Microsoft's MSTest native assert library.
   If you've used MSTest, this is 1:1, going as far to recreate
   the same method names and goofy exceptions.
 * -------------------------------------------------------------------------------------------------------- 
 */

namespace Styx.Testing
{
    /// <summary>
    /// Every check returns silently on success and throws AssertException on failure, tagged with
    /// an AssertType so a runner can tell failures apart. Overloads differ only in the message and
    /// in which values are attached to the exception.
    /// </summary>
    public class Assert
    {
        //  AssertIsNull //
        //  Determines if the passed object is null
        public static void IsNull(object value)
        {
            // Any non-null value fails, including boxed value types such as 0 or false.
            if (value != null)
            {
                var objects = new Dictionary<string, object>();
                objects.Add(Resources.Msg_Value, value);
                // The offending value is stored under the Msg_Value resource key, so a handler
                // reading Objects finds it there.
                throw new AssertException(AssertType.IsNull, Resources.Msg_NullValueExpected, objects);
            }
        }

        //  AssertIsNull //
        //  Determines if the passed object is null. If not, fires an
        //  exception with a custom defined message.
        public static void IsNull(object value, string message)
        {
            if (value != null)
            {
                var objects = new Dictionary<string, object>();
                objects.Add(Resources.Msg_Value, value);
                // The custom message replaces the resource message, but the value is still
                // attached under the same key.
                throw new AssertException(AssertType.IsNull, message, objects);
            }
        }

        //  AssertIsNull //
        //  Determines if the passed object is null. If not, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsNull(object value, string message, params object[] values)
        {
            if (value != null)
            {
                // In this overload the tested value itself is not added; only the extra values are
                // attached.
                var objects = new Dictionary<string, object>();
                int num = 0;
                foreach (var obj in values)
                {
                    // Keys come from the Tmp_ArrayValue template with a zero-based index, so
                    // values [a, b] land under indexes 0 and 1. Two keys formatting to the same
                    // text would make Add throw ArgumentException.
                    objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
                }
                throw new AssertException(AssertType.IsNull, message, objects);
            }
        }

        //  AssertIsNull //
        //  Determines if the passed object is null. If not, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsNull(object value, string message, Dictionary<string, object> objects)
        {
            if (value != null)
            {
                // The caller's dictionary is passed through as-is and may be null. Objects on the
                // exception will then be null too.
                throw new AssertException(AssertType.IsNull, message, objects);
            }
        }

        //  AssertIsNotNull //
        //  Determines if the passed object is not null
        public static void IsNotNull(object value)
        {
            if (value == null)
            {
                // The value is null here, so nothing is attached and Objects is null.
                throw new AssertException(AssertType.IsNotNull, Resources.Msg_NotNullValueExpected);
            }
        }

        //  AssertIsNotNull //
        //  Determines if the passed object is not null. If so, fires an
        //  exception with a custom defined message.
        public static void IsNotNull(object value, string message)
        {
            if (value == null)
            {
                var objects = new Dictionary<string, object>();
                // This always stores null, because the branch only runs when value is null.
                objects.Add(Resources.Msg_Value, value);
                throw new AssertException(AssertType.IsNotNull, message, objects);
            }
        }

        //  AssertIsNotNull //
        //  Determines if the passed object is not null. If so, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsNotNull(object value, string message, params object[] values)
        {
            if (value == null)
            {
                var objects = new Dictionary<string, object>();
                int num = 0;
                foreach (var obj in values)
                {
                    // A null values array would make foreach throw NullReferenceException before
                    // the assertion exception is raised.
                    objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
                }
                throw new AssertException(AssertType.IsNotNull, message, objects);
            }
        }

        //  AssertIsNotNull //
        //  Determines if the passed object is not null. If so, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsNotNull(object value, string message, Dictionary<string, object> objects)
        {
            if (value == null)
            {
                throw new AssertException(AssertType.IsNotNull, message, objects);
            }
        }

        //  IsFalse //
        //  Determines if the passed Boolean object is false.
        public static void IsFalse(bool value)
        {
            if (value)
            {
                throw new AssertException(AssertType.IsFalse, Resources.Msg_FalseValueExpected);
            }
        }

        //  IsFalse //
        //  Determines if the passed Boolean object becomes false. If not, fires an
        //  exception with a custom defined message.
        public static void IsFalse(bool value, string message)
        {
            if (value)
            {
                var objects = new Dictionary<string, object>();
                // The value stored here is always true, since only a true value reaches this
                // branch.
                objects.Add(Resources.Msg_Value, value);
                throw new AssertException(AssertType.IsFalse, message, objects);
            }
        }

        //  IsFalse //
        //  Determines if the passed Boolean object becomes false. If not, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsFalse(bool value, string message, params object[] values)
        {
            if (value)
            {
                var objects = new Dictionary<string, object>();
                int num = 0;
                foreach (var obj in values)
                {
                    objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
                }
                throw new AssertException(AssertType.IsFalse, message, objects);
            }
        }

        //  IsFalse //
        //  Determines if the passed Boolean object becomes false. If not, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsFalse(bool value, string message, Dictionary<string, object> objects)
        {
            if (value)
            {
                throw new AssertException(AssertType.IsFalse, message, objects);
            }
        }

        //  IsTrue //
        //  Determines if the passed Boolean object is true.
        public static void IsTrue(bool value)
        {
            if (!value)
            {
                throw new AssertException(AssertType.IsTrue, Resources.Msg_TrueValueExpected);
            }
        }

        //  IsTrue //
        //  Determines if the passed Boolean object is true. If not, fires an
        //  exception with a custom defined message.
        public static void IsTrue(bool value, string message)
        {
            if (!value)
            {
                var objects = new Dictionary<string, object>();
                // The value stored here is always false, since only a false value reaches this
                // branch.
                objects.Add(Resources.Msg_Value, value);
                throw new AssertException(AssertType.IsTrue, message, objects);
            }
        }

        //  IsTrue //
        //  Determines if the passed Boolean object is true. If not, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsTrue(bool value, string message, params object[] values)
        {
            if (!value)
            {
                var objects = new Dictionary<string, object>();
                int num = 0;
                foreach (var obj in values)
                {
                    objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
                }
                throw new AssertException(AssertType.IsTrue, message, objects);
            }
        }

        //  IsTrue //
        //  Determines if the passed Boolean object is true. If not, fires an
        //  exception with a custom defined message and some extra objects
        //  to dump into the unit-testing output. Avoids the need to write
        //  everything out to the console, helpful for CI debugging.
        public static void IsTrue(bool value, string message, Dictionary<string, object> objects)
        {
            if (!value)
            {
                throw new AssertException(AssertType.IsTrue, message, objects);
            }
        }

        //  AssertAreEqual //
        //  Determines if two values are equal (object or built-in object)
        public static void AreEqual<T>(T value1, T value2)
        {
            // Null check
            if (value1 == null && value2 == null)
            {
                // Two nulls count as equal. For a non-nullable value type T this test is always
                // false and is skipped.
                return;
            }

            // equality check
            if (value1 != null && value1.Equals(value2))
            {
                // Equality uses value1's Equals, so an asymmetric override can give a different
                // result if the arguments are swapped. A null value1 with a non-null value2 falls
                // through to failure.
                return;
            }

            // equality failed
            var objects = new Dictionary<string, object>();
            // Both operands are attached under the Value1/Value2 keys, so a report can show
            // expected and actual side by side.
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreEqual, Resources.Msg_EqualValuesExpected, objects);
        }

        //  AssertAreEqual //
        //  Determines if two values are equal (object or built-in object)
        public static void AreEqual<T>(T value1, T value2, string message)
        {
            // Null check
            if (value1 == null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && value1.Equals(value2))
            {
                return;
            }

            // equality failed
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreEqual, message, objects);
        }

        //  AssertAreEqual //
        //  Determines if two values are equal (object or built-in object)
        public static void AreEqual<T>(T value1, T value2, string message, params object[] values)
        {
            // Null check
            if (value1 == null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && value1.Equals(value2))
            {
                return;
            }

            // equality failed
            var objects = new Dictionary<string, object>();
            // Unlike the overloads above, value1 and value2 are not attached here; only the
            // caller's extra values are.
            int num = 0;
            foreach (var obj in values)
            {
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.AreEqual, message, objects);
        }

        //  AssertAreEqual //
        //  Determines if two values are equal (object or built-in object)
        public static void AreEqual<T>(T value1, T value2, string message, Dictionary<string, object> objects)
        {
            // Null check
            if (value1 == null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && value1.Equals(value2))
            {
                return;
            }

            // equality failed
            throw new AssertException(AssertType.AreEqual, message, objects);
        }

        //  AssertAreNotEqual //
        //  Determines if two values are not equal (object or built-in object)
        public static void AreNotEqual<T>(T value1, T value2)
        {
            // First null check
            if (value1 == null && value2 != null)
            {
                // The checks run in order: exactly one null passes, then a non-null value1 is
                // compared with Equals. Reaching the throw means both are null or Equals returned
                // true.
                return;
            }

            // Second null check
            if (value1 != null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && !value1.Equals(value2))
            {
                // Equals decides the result here, so two distinct objects with equal state still
                // fail this check.
                return;
            }

            // inequality failed
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreNotEqual, Resources.Msg_NotEqualValuesExpected, objects);
        }

        //  AssertAreNotEqual //
        //  Determines if two values are not equal (object or built-in object)
        public static void AreNotEqual<T>(T value1, T value2, string message)
        {
            // First null check
            if (value1 == null && value2 != null)
            {
                return;
            }

            // Second null check
            if (value1 != null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && !value1.Equals(value2))
            {
                return;
            }

            // inequality failed
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreNotEqual, message, objects);
        }

        //  AssertAreNotEqual //
        //  Determines if two values are not equal (object or built-in object)
        public static void AreNotEqual<T>(T value1, T value2, string message, params object[] values)
        {
            // First null check
            if (value1 == null && value2 != null)
            {
                return;
            }

            // Second null check
            if (value1 != null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && !value1.Equals(value2))
            {
                return;
            }

            // inequality failed
            var objects = new Dictionary<string, object>();
            int num = 0;
            foreach (var obj in values)
            {
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.AreNotEqual, message, objects);
        }

        //  AssertAreNotEqual //
        //  Determines if two values are not equal (object or built-in object)
        public static void AreNotEqual<T>(T value1, T value2, string message, Dictionary<string, object> objects)
        {
            // First null check
            if (value1 == null && value2 != null)
            {
                return;
            }

            // Second null check
            if (value1 != null && value2 == null)
            {
                return;
            }

            // equality check
            if (value1 != null && !value1.Equals(value2))
            {
                return;
            }

            // inequality failed
            throw new AssertException(AssertType.AreNotEqual, message, objects);
        }

        //  AreSame //
        //  Determines if two values reference the same memory address
        public static void AreSame(object value1, object value2)
        {
            // only valid if references are the same
            if (value1 == value2)
            {
                // The object operands make == a reference comparison, so equal strings or boxed
                // numbers held in different instances fail. Two nulls pass.
                return;
            }

            // references not identical
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            // Both references are attached so the two instances can be inspected in the failure
            // report.
            throw new AssertException(AssertType.AreSame, Resources.Msg_SameValuesExpected, objects);
        }

        //  AreSame //
        //  Determines if two values reference the same memory address
        public static void AreSame(object value1, object value2, string message)
        {
            // only valid if references are the same
            if (value1 == value2)
            {
                return;
            }

            // references not identical
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreSame, message, objects);
        }

        //  AreSame //
        //  Determines if two values reference the same memory address
        public static void AreSame(object value1, object value2, string message, params object[] values)
        {
            // only valid if references are the same
            if (value1 == value2)
            {
                return;
            }

            // references not identical
            var objects = new Dictionary<string, object>();
            int num = 0;
            foreach (var obj in values)
            {
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.AreSame, message, objects);
        }

        //  AreSame //
        //  Determines if two values reference the same memory address
        public static void AreSame(object value1, object value2, string message, Dictionary<string, object> values)
        {
            // only valid if references are the same
            if (value1 == value2)
            {
                return;
            }

            // references not identical
            throw new AssertException(AssertType.AreSame, message, values);
        }

        //  AreNotSame //
        //  Determines if two values do not reference the same memory address
        public static void AreNotSame(object value1, object value2)
        {
            // only valid if references differ
            if (value1 != value2)
            {
                // Boxing a value type for each argument always yields distinct references, so
                // value types always pass this check.
                return;
            }

            // references identical
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreNotSame, Resources.Msg_NotSameValuesExpected, objects);
        }

        //  AreNotSame //
        //  Determines if two values do not reference the same memory address
        public static void AreNotSame(object value1, object value2, string message)
        {
            // only valid if references differ
            if (value1 != value2)
            {
                return;
            }

            // references identical
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value1, value1);
            objects.Add(Resources.Msg_Value2, value2);
            throw new AssertException(AssertType.AreNotSame, message, objects);
        }

        //  AreNotSame //
        //  Determines if two values do not reference the same memory address
        public static void AreNotSame(object value1, object value2, string message, params object[] values)
        {
            // only valid if references differ
            if (value1 != value2)
            {
                return;
            }

            // references identical
            var objects = new Dictionary<string, object>();
            int num = 0;
            foreach (var obj in values)
            {
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.AreNotSame, message, objects);
        }

        //  AreNotSame //
        //  Determines if two values do not reference the same memory address
        public static void AreNotSame(object value1, object value2, string message, Dictionary<string, object> values)
        {
            // only valid if references differ
            if (value1 != value2)
            {
                return;
            }

            // references identical
            throw new AssertException(AssertType.AreNotSame, message, values);
        }

        //  IsInstanceOfType //
        //  Determines that a given object is of the specified type
        public static void IsInstanceOfType(object value, Type expectedType)
        {
            // Both null, valid
            if (value == null && expectedType == null)
            {
                // A null value with a null expected type is treated as a match.
                return;
            }

            // type check
            if (value != null && expectedType != null && expectedType.IsInstanceOfType(value))
            {
                // As with an is-check, an instance of a subclass or of an implementing class
                // passes.
                return;
            }

            // type failure
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value, value);
            // When expectedType is null and value is not, this line throws NullReferenceException
            // instead of AssertException.
            string message = string.Format(Resources.Tmp_InstanceOfExpected, expectedType.FullName);
            throw new AssertException(AssertType.IsInstanceOfType, message, objects);
        }

        //  IsInstanceOfType //
        //  Determines that a given object is of the specified type
        public static void IsInstanceOfType(object value, Type expectedType, string message)
        {
            // Both null, valid
            if (value == null && expectedType == null)
            {
                return;
            }

            // type check
            if (value != null && expectedType != null && expectedType.IsInstanceOfType(value))
            {
                return;
            }

            // type failure
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value, value);
            throw new AssertException(AssertType.IsInstanceOfType, message, objects);
        }

        //  IsInstanceOfType //
        //  Determines that a given object is of the specified type
        public static void IsInstanceOfType(object value, Type expectedType, string message, params object[] values)
        {
            // Both null, valid
            if (value == null && expectedType == null)
            {
                return;
            }

            // type check
            if (value != null && expectedType != null && expectedType.IsInstanceOfType(value))
            {
                return;
            }

            // type failure
            var objects = new Dictionary<string, object>();
            int num = 0;
            foreach (var obj in values)
            {
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.IsInstanceOfType, message, objects);
        }

        //  IsInstanceOfType //
        //  Determines that a given object is of the specified type
        public static void IsInstanceOfType(object value, Type expectedType, string message, Dictionary<string, object> values)
        {
            // Both null, valid
            if (value == null && expectedType == null)
            {
                return;
            }

            // type check
            if (value != null && expectedType != null && expectedType.IsInstanceOfType(value))
            {
                return;
            }

            // type failure
            throw new AssertException(AssertType.IsInstanceOfType, message, values);
        }

        //  IsNotInstanceOfType //
        //  Determines that a given object is not of a specified type
        public static void IsNotInstanceOfType(object value, Type expectedType)
        {
            // Value null, expected type is not
            if (value == null && expectedType != null)
            {
                // A null value counts as "not of" any real type.
                return;
            }

            // Value not null, expected type is
            if (value != null && expectedType == null)
            {
                return;
            }

            // Different type, not null
            if (value != null && !expectedType.IsInstanceOfType(value))
            {
                // Instances of expectedType, its subclasses and its implementing classes are
                // rejected.
                return;
            }

            // failed, type equality
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value, value);
            // Reaching here means either both arguments are null, which makes
            // expectedType.FullName throw NullReferenceException, or the value is of the type.
            string message = string.Format(Resources.Tmp_NotInstanceOfExpected, expectedType.FullName);
            throw new AssertException(AssertType.IsNotInstanceOfType, message, objects);
        }

        //  IsNotInstanceOfType //
        //  Determines that a given object is not of a specified type
        public static void IsNotInstanceOfType(object value, Type expectedType, string message)
        {
            // Value null, expected type is not
            if (value == null && expectedType != null)
            {
                return;
            }

            // Value not null, expected type is
            if (value != null && expectedType == null)
            {
                return;
            }

            // Different type, not null
            if (value != null && !expectedType.IsInstanceOfType(value))
            {
                return;
            }

            // failed, type equality
            var objects = new Dictionary<string, object>();
            objects.Add(Resources.Msg_Value, value);
            throw new AssertException(AssertType.IsNotInstanceOfType, message, objects);
        }

        //  IsNotInstanceOfType //
        //  Determines that a given object is not of a specified type
        public static void IsNotInstanceOfType(object value, Type expectedType, string message, params object[] values)
        {
            // Value null, expected type is not
            if (value == null && expectedType != null)
            {
                return;
            }

            // Value not null, expected type is
            if (value != null && expectedType == null)
            {
                return;
            }

            // Different type, not null
            if (value != null && !expectedType.IsInstanceOfType(value))
            {
                return;
            }

            // failed, type equality
            var objects = new Dictionary<string, object>();
            int num = 0;
            foreach (var obj in values)
            {
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.IsNotInstanceOfType, message, objects);
        }

        //  IsNotInstanceOfType //
        //  Determines that a given object is not of a specified type
        public static void IsNotInstanceOfType(object value, Type expectedType, string message, Dictionary<string, object> values)
        {
            // Value null, expected type is not
            if (value == null && expectedType != null)
            {
                return;
            }

            // Value not null, expected type is
            if (value != null && expectedType == null)
            {
                return;
            }

            // Different type, not null
            if (value != null && !expectedType.IsInstanceOfType(value))
            {
                return;
            }

            // failed, type equality
            throw new AssertException(AssertType.IsNotInstanceOfType, message, values);
        }

        //  Fail //
        //  Regardless, fails.
        public static void Fail()
        {
            // No values are attached, so Objects is null.
            throw new AssertException(AssertType.Fail, Resources.Msg_TestFailed);
        }

        //  Fail //
        //  Regardless, fails with the custom defined message.
        public static void Fail(string message)
        {
            throw new AssertException(AssertType.Fail, message);
        }

        //  Fail //
        //  Regardless, fails with the custom defined message.
        public static void Fail(string message, Dictionary<string, object> values)
        {
            throw new AssertException(AssertType.Fail, message, values);
        }

        //  Fail //
        //  Regardless, fails with the custom defined message.
        public static void Fail(string message, params object[] values)
        {
            var objects = new Dictionary<string, object>();
            int num = 0;
            foreach (var obj in values)
            {
                // The same indexed keys as the other params overloads, so handlers can read extra
                // values the same way throughout.
                objects.Add(string.Format(Resources.Tmp_ArrayValue, num++), obj);
            }
            throw new AssertException(AssertType.Fail, message, objects);
        }
    }
}
