// Stand-in for ADODB.Recordset of the ADO type library, which no registry serves: the rows that the
// Redemption stand-in's MAPITable.ExecSQL returns. It is compiled into the Redemption stand-in
// (stubs/Redemption/Redemption.csproj), so that the engine's cast of that result finds this type.
using System.Collections.Generic;
using System.Linq;

namespace ADODB
{
    public class Recordset
    {
        readonly List<object[]> rows;
        int position;

        internal Recordset(List<object[]> rows)
        {
            this.rows = rows;
        }

        public bool EOF
        {
            get { return position >= rows.Count; }
        }

        public void MoveNext()
        {
            position++;
        }

        /// <summary>The current row's values, in the order of the query's columns.</summary>
        public List<Field> Fields
        {
            get { return rows[position].Select(v => new Field { Value = v }).ToList(); }
        }
    }

    public class Field
    {
        public object Value { get; internal set; }
    }
}
