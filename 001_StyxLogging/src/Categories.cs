/*
 * Reads and writes log category rows through an IDataProvider by calling named stored procedures,
 * and maps each returned row into a CategoryInfo. CategoryController builds its parameters from
 * the Category enum, so a category's stored id is its enum integer and its stored name is the enum
 * member name. CategoryInfo can then be compared back against a Category value, a name, a boxed
 * Int64 id or another CategoryInfo.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Styx.Data;

namespace Styx.Logging
{
    internal sealed class CategoryController
    {
        public static List<CategoryInfo> GetCategories(IDataProvider dataProvider)
        {
            // LogCategory_GetCategories is called with no parameters, and FillCollection builds
            // one CategoryInfo per row through ObjectFrom.
            return ObjectTransformation.
                FillCollection<CategoryInfo>(dataProvider.
                GetDataReader("LogCategory_GetCategories", null)                
                );
        }

        public static void AddCategory(IDataProvider dataProvider, Category category)
        {
            // Adding goes through the same LogCategory_UpdateCategory procedure as updating.
            UpdateCategory(dataProvider, category);
        }
        public static void UpdateCategory(IDataProvider dataProvider, Category category)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            // The enum's integer value becomes @Id and its member name becomes @Name, so renaming
            // an enum member changes the name that is stored.
            param.Add("@Id", (int)category);
            param.Add("@Name", category.ToString());
            
            dataProvider.Execute("LogCategory_UpdateCategory", param);
        }

        public static void Delete(IDataProvider dataProvider, Int32 id)
        {
            Dictionary<string, object> param = new Dictionary<string, object>();
            param.Add("@Id", id);

            dataProvider.Execute("LogCategory_Delete", param);
        }
    }

    internal sealed class CategoryInfo : IObjectTransformation, ISerializable
    {
        private Int64? _id;
        private string _name;
        #region Fields
        public Int64? Id { get { return _id; } }
        public string Name {
            get { return _name; }
            set
            {
                if (value == null)
                    _name = String.Empty;
                else
                    _name = value;
            }
        }
        #endregion

        #region Constructors
        public CategoryInfo()
        {
            _id = null;
            _name = String.Empty;            
        }
        #endregion

        /// <summary>
        /// Only a boxed Int64 matches by id: an int 5 is not an Int64, so Equals(5) returns false
        /// even when Id is 5.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is Category)
            {
                // A Category value matches when the stored name equals the enum member's name; ids
                // are not compared in this branch.
                return (_name == ((Category)obj).ToString());
            }
            else if (obj is string)
                return (_name == (String)obj);
            else if (obj is Int64)
                return (_id == (Int64)obj);
            else if (obj is CategoryInfo)
                return (((CategoryInfo)obj)._id == _id &&
                    ((CategoryInfo)obj)._name == _name);
            else
                return false;
        }

        public override int GetHashCode()
        {
            // The setter and the constructor never leave _name null, so this fallback applies only
            // if ObjectFrom or FromStream stored a null; hashing by name alone keeps equal
            // CategoryInfo objects, which share id and name, on the same hash.
            if (_name == null)
                return base.GetHashCode();
            else
                return _name.GetHashCode();
            }
        
        #region IObjectTransformation Members
        public bool ObjectFrom ( List<Dictionary<String, object>> data )
        {
            // Only the first row, data[0], is read; a null or empty list throws instead of
            // returning false.
            if ( data == null || data.Count <= 0 )
                throw new Exception ( "Unknown error. Data container is empty." );

            _id = (Int64?)TypeTransformation.
                ChecksDbNull ( data[0], "Id", typeof ( Int64 ) );

            _name = (string)TypeTransformation.
                ChecksDbNull ( data[0], "Name", typeof ( String ) );

            return true;
        }
        
        #endregion
        #region ISerializable Members

        public void FromStream ( Stream stream )
        {
            // Fields are read in the same order ToStream writes them, id then name, so both
            // methods must change together.
            _id = Serialize.ValueFromStream<Int64?> ( stream );
            _name = Serialize.ValueFromStream<string> ( stream );
        }

        public void ToStream ( Stream stream )
        {
            Serialize.ValueToStream<Int64?> ( stream, _id );
            Serialize.ValueToStream<string> ( stream, _name );
        }

        #endregion
        
    }
}
