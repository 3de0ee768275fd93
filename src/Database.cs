using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace PELDEBEX.ServerCluster.Database
{
    /// <summary>Name and value pairs passed to a command as its parameters.</summary>
    public class Parameters : Dictionary<string, object>
    {
    }

    /// <summary>
    /// The database every ops method runs on: an ADO.NET connection handed in by the caller,
    /// opened here when it is closed.
    /// </summary>
    public class Access
    {
        private readonly IDbConnection connection;

        public Access(IDbConnection connection)
        {
            this.connection = connection;
            if (connection.State == ConnectionState.Closed)
                connection.Open();
        }

        public int ExecuteCommand(string sql, Parameters p)
        {
            using (IDbCommand command = CreateCommand(sql, p, 30))
                return command.ExecuteNonQuery();
        }

        /// <summary>Runs the query and maps each row, stopping after top rows.</summary>
        internal IList<T> Query<T>(string sql, Parameters p, int timeout, int top, Func<IDataRecord, T> map)
        {
            List<T> rows = new List<T>();
            using (IDbCommand command = CreateCommand(sql, p, timeout))
            using (IDataReader reader = command.ExecuteReader())
            {
                while (rows.Count < top && reader.Read())
                    rows.Add(map(reader));
            }
            return rows;
        }

        private IDbCommand CreateCommand(string sql, Parameters p, int timeout)
        {
            IDbCommand command = connection.CreateCommand();
            command.CommandText = sql;
            // A text "Name.Member" is the name of the constant Queries.Name.Member, whose SQL runs.
            if (Regex.IsMatch(sql, @"^\w+\.\w+$"))
            {
                string[] names = sql.Split('.');
                command.CommandText = (string)typeof(PELDEBEX.ServerCluster.Task.Queries).GetNestedType(names[0]).GetField(names[1]).GetValue(null);
            }
            command.CommandTimeout = timeout;
            foreach (KeyValuePair<string, object> pair in p ?? new Parameters())
            {
                IDbDataParameter parameter = command.CreateParameter();
                parameter.ParameterName = pair.Key;
                parameter.Value = pair.Value ?? DBNull.Value;
                command.Parameters.Add(parameter);
            }
            return command;
        }
    }

    /// <summary>
    /// Loads values and entities. An entity's table is its class name, and each public
    /// read-write property is the column "CV" + its name, matched without case.
    /// </summary>
    public static class EntityDao
    {
        /// <summary>The first column of the first row.</summary>
        public static T Load<T>(Access access, string sql, Parameters p, int timeout = 30)
        {
            return access.Query(sql, p, timeout, 1, r => (T)ConvertValue(r.GetValue(0), typeof(T))).FirstOrDefault();
        }

        /// <summary>For a value type the first column of each row, for a class each row mapped.</summary>
        public static IList<T> LoadAll<T>(Access access, string sql, Parameters p, int timeout = 30)
        {
            if (typeof(T).IsValueType)
                return access.Query(sql, p, timeout, int.MaxValue, r => (T)ConvertValue(r.GetValue(0), typeof(T)));
            return access.Query(sql, p, timeout, int.MaxValue, Map<T>);
        }

        internal static IEnumerable<PropertyInfo> MappedProperties(Type type)
        {
            return type.GetProperties().Where(x => x.CanRead && x.CanWrite);
        }

        /// <summary>Enums are stored by their names.</summary>
        internal static object ToColumnValue(object value)
        {
            return value is Enum ? value.ToString() : value;
        }

        /// <summary>A new T from the row; DBNull leaves a property at its default.</summary>
        internal static T Map<T>(IDataRecord record)
        {
            T entity = Activator.CreateInstance<T>();
            List<PropertyInfo> properties = MappedProperties(typeof(T)).ToList();
            for (int i = 0; i < record.FieldCount; i++)
            {
                PropertyInfo property = properties.FirstOrDefault(
                    x => string.Equals("CV" + x.Name, record.GetName(i), StringComparison.OrdinalIgnoreCase));
                if (property != null && !record.IsDBNull(i))
                    property.SetValue(entity, ConvertValue(record.GetValue(i), property.PropertyType));
            }
            return entity;
        }

        private static object ConvertValue(object value, Type type)
        {
            type = Nullable.GetUnderlyingType(type) ?? type;
            if (type.IsEnum)
                return Enum.Parse(type, value.ToString());
            if (type == typeof(Guid))
                return Guid.Parse(value.ToString());
            return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Reads and writes the rows of T's table; Delete marks a row removed.</summary>
    public static class EntityDao<T> where T : class, new()
    {
        private static readonly PropertyInfo IdProperty = typeof(T).GetProperty("Id");

        public static T Read(Access access, Guid id)
        {
            Parameters p = new Parameters();
            p.Add("@id", id);
            return Load(access, string.Format("SELECT * FROM {0} WHERE CVid = @id", typeof(T).Name), p);
        }

        /// <summary>The first row, or null when there is none.</summary>
        public static T Load(Access access, string sql, Parameters p)
        {
            return LoadAll(access, 1, sql, p).FirstOrDefault();
        }

        public static IList<T> LoadAll(Access access, string sql, Parameters p, int timeout = 30)
        {
            return EntityDao.LoadAll<T>(access, sql, p, timeout);
        }

        /// <summary>At most top rows, in the query's order.</summary>
        public static IList<T> LoadAll(Access access, int top, string sql, Parameters p = null)
        {
            return access.Query(sql, p, 30, top, EntityDao.Map<T>);
        }

        /// <summary>Gives the entity a new Id when it has none, and returns the Id.</summary>
        public static Guid Insert(Access access, T entity)
        {
            if ((Guid)IdProperty.GetValue(entity) == Guid.Empty)
                IdProperty.SetValue(entity, Guid.NewGuid());
            List<string> names = EntityDao.MappedProperties(typeof(T)).Select(x => x.Name).ToList();
            access.ExecuteCommand(string.Format("INSERT INTO {0} ({1}) VALUES ({2})", typeof(T).Name,
                string.Join(", ", names.Select(x => "CV" + x)), string.Join(", ", names.Select(x => "@" + x))),
                ToParameters(entity));
            return (Guid)IdProperty.GetValue(entity);
        }

        public static void Update(Access access, T entity)
        {
            access.ExecuteCommand(string.Format("UPDATE {0} SET {1} WHERE CVid = @Id", typeof(T).Name,
                string.Join(", ", EntityDao.MappedProperties(typeof(T)).Select(x => string.Format("CV{0} = @{0}", x.Name)))),
                ToParameters(entity));
        }

        public static void Delete(Access access, T entity)
        {
            Delete(access, (Guid)IdProperty.GetValue(entity));
        }

        public static void Delete(Access access, Guid id)
        {
            Parameters p = new Parameters();
            p.Add("@id", id);
            access.ExecuteCommand(string.Format("UPDATE {0} SET CVisRemoved = 1 WHERE CVid = @id", typeof(T).Name), p);
        }

        private static Parameters ToParameters(T entity)
        {
            Parameters p = new Parameters();
            foreach (PropertyInfo property in EntityDao.MappedProperties(typeof(T)))
                p.Add("@" + property.Name, EntityDao.ToColumnValue(property.GetValue(entity)));
            return p;
        }
    }

    /// <summary>The base class of the ops classes.</summary>
    public class StandardOps<T> where T : class, new()
    {
        /// <summary>Every row of T's table.</summary>
        public static IList<T> ReadAll(Access access)
        {
            return EntityDao<T>.LoadAll(access, string.Format("SELECT * FROM {0}", typeof(T).Name), null);
        }
    }
}
