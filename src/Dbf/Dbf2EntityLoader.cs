namespace VALLABEX.Framework.Data.Dbf
{
    using System;
    using System.Collections.Generic;
    using System.Data;
    using System.Reflection;
    using System.Text;

    /// <summary>
    /// it may loads data from DataTable into specific entity
    /// </summary>
    public class Dbf2EntityLoader<T> where T : class
    {
        /// <summary>
        /// stored the column map of dbf and entity (dbf column name, entity property name)
        /// </summary>
        private readonly Dictionary<string, string> dbf2EntityColumnsMap =
            new Dictionary<string, string>();

        /// <summary>
        /// Both encodings must be set for any re-encoding to happen. With either one null, string
        /// values are stored exactly as the data row holds them.
        /// </summary>
        private Encoding encodingFrom = null;
        private Encoding encodingTo = null;

        /// <summary>
        /// overwrite the filds mapping by using field index
        /// </summary>
        public bool MapEntityColumnsByIndex { get; set; }

        /// <summary>
        /// Gets or sets the encoding from.
        /// </summary>
        /// <value>The encoding from.</value>
        public Encoding EncodingFrom
        {
            get { return this.encodingFrom; }
            set { this.encodingFrom = value; }
        }

        /// <summary>
        /// Gets or sets the encoding to.
        /// </summary>
        /// <value>The encoding to.</value>
        public Encoding EncodingTo
        {
            get { return this.encodingTo; }
            set { this.encodingTo = value; }
        }

        /// <summary>
        /// dataTableColumnName:dbf数据表里列的名称,entityPropName：实体类数据性名称
        /// </summary>
        /// <param name="dataTableColumnName">Name of the data table column.</param>
        /// <param name="entityPropName">Name of the entity prop.</param>
        public void AddBinding(string dataTableColumnName, string entityPropName)
        {
            // Dictionary.Add throws ArgumentException when the same dbf column name is bound
            // twice.
            this.dbf2EntityColumnsMap.Add(dataTableColumnName, entityPropName);
        }

        /// <summary>
        /// create a list of entity from dbf data table
        /// </summary>
        /// <param name="dt">the dbf data table</param>
        /// <returns>the list of entities</returns>
        public IList<T> CreateEntityList(DataTable dt)
        {
            var entityList = new List<T>();
            foreach (DataRow dr in dt.Rows)
            {
                entityList.Add(this.CreateEntity(dr));
            }

            return entityList;
        }

        /// <summary>
        /// create a entity instance from dbf datatable
        /// </summary>
        /// <param name="srcDataRow">the source data row</param>
        /// <returns>the entity</returns>
        public T CreateEntity(DataRow srcDataRow)
        {
            // T needs a public parameterless constructor, or Activator.CreateInstance throws
            // before any column is read.
            var entity = Activator.CreateInstance<T>();

            var enumerator = this.dbf2EntityColumnsMap.GetEnumerator();
            var columnIndex = 0;

            while (enumerator.MoveNext())
            {
                // In index mode the n-th binding enumerated reads column n of the row. The key is
                // then used only to find the target property name.
                object srcValue = this.MapEntityColumnsByIndex
                                      ? srcDataRow[columnIndex]
                                      : srcDataRow[enumerator.Current.Key];

                try
                {
                    // Null and DBNull leave the property at its default value.
                    if (srcValue != null && srcValue != DBNull.Value)
                    {
                        PropertyInfo pi = entity.GetType().GetProperty(
                            this.dbf2EntityColumnsMap[enumerator.Current.Key]);

                        // Any failure here is caught below and only this property is skipped.
                        // Examples are an unknown property name or a value ChangeType cannot
                        // convert.
                        object destValue = Convert.ChangeType(srcValue, pi.PropertyType);

                        if (pi.PropertyType.Equals(typeof(string)) && this.encodingFrom != null && this.encodingTo != null)
                        {
                            destValue = this.Encode(destValue.ToString());
                        }

                        pi.SetValue(entity, destValue, null);
                    }
                }
                catch (Exception)
                {
                }

                columnIndex++;
            }

            return entity;
        }

        private string Encode(string original)
        {
            // The text's bytes under EncodingFrom are read back as EncodingTo, so characters
            // decoded with the wrong code page are reinterpreted.
            return this.encodingTo.GetString(this.encodingFrom.GetBytes(original));
        }

        private string EncodeForward(string original)
        {
            return this.encodingFrom.GetString(this.encodingTo.GetBytes(original));
        }
    }
}
