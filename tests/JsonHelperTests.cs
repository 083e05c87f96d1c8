/*
 * JsonHelper to and from JSON, with DataTable and DataSet through their converters.
 */
using System;
using System.Data;
using vs.com.dalbero.quabenex.telrerel.dci.ped.helper;
using Xunit;

namespace vs.com.dalbero.quabenex.telrerel.dci.ped.tests
{
    public class Order
    {
        public int Id { get; set; }
        public string Note { get; set; }
        public DateTime Created { get; set; }
    }

    public class JsonHelperTests
    {
        [Fact]
        public void Serialize_WritesCompactJsonWithDateFormatAndNoNulls()
        {
            // Note is null and is omitted. The 123 milliseconds disappear because the default date
            // format stops at seconds ("2024-03-05 14:02:09").
            Order o = new Order { Id = 7, Created = new DateTime(2024, 3, 5, 14, 2, 9, 123) };
            Assert.Equal("{\"Id\":7,\"Created\":\"2024-03-05 14:02:09\"}", JsonHelper.getInstance().Serialize(o));
            // The second argument replaces the date format for this call only, giving
            // "05/03/2024".
            Assert.Equal("{\"Id\":7,\"Created\":\"05/03/2024\"}", JsonHelper.getInstance().Serialize(o, "dd/MM/yyyy"));
        }

        [Fact]
        public void Deserialize_ReadsTypedObject()
        {
            // The unknown "Extra" member is ignored, and Created is parsed from the same default
            // date format.
            string sJson = "{\"Id\":3,\"Note\":\"n\",\"Created\":\"2024-03-05 14:02:09\",\"Extra\":1}";
            Order o = JsonHelper.getInstance().Deserialize<Order>(sJson);
            Assert.Equal(3, o.Id);
            Assert.Equal("n", o.Note);
            Assert.Equal(new DateTime(2024, 3, 5, 14, 2, 9), o.Created);
            // The non-generic overload returns object, so the caller casts.
            Order o2 = (Order)JsonHelper.getInstance().Deserialize(sJson, typeof(Order));
            Assert.Equal(3, o2.Id);
        }

        [Fact]
        public void DataTableAndDataSet_RoundTrip()
        {
            DataTable dt = new DataTable("Users");
            dt.Columns.Add("Id", typeof(int));
            dt.Columns.Add("Name", typeof(string));
            dt.Columns.Add("Big", typeof(long));
            dt.Columns.Add("Price", typeof(decimal));
            // 5000000000 exceeds the int range, so the Big column checks that long values are
            // written in full.
            dt.Rows.Add(1, "ann", 5000000000L, 1.25m);
            dt.Rows.Add(2, "bob", 1L, 0.5m);
            JsonHelper jh = JsonHelper.getInstance();

            string sTable = jh.Serialize(dt);
            // A table is written as an object keyed by TableName, holding an array with one object
            // per row. Columns keep their order, and numbers stay unquoted.
            Assert.Equal("{\"Users\":[{\"Id\":1,\"Name\":\"ann\",\"Big\":5000000000,\"Price\":1.25},"
                + "{\"Id\":2,\"Name\":\"bob\",\"Big\":1,\"Price\":0.5}]}", sTable);
            DataTable dtBack = jh.Deserialize<DataTable>(sTable);
            Assert.Equal("Users", dtBack.TableName);
            Assert.Equal(2, dtBack.Rows.Count);
            Assert.Equal("bob", dtBack.Rows[1]["Name"]);
            // Read back, every cell is a string, so column types are not restored. 2 becomes "2",
            // and the long and decimal keep their digits as text.
            Assert.Equal("2", dtBack.Rows[1]["Id"]);
            Assert.Equal("5000000000", dtBack.Rows[0]["Big"]);
            Assert.Equal("1.25", dtBack.Rows[0]["Price"]);

            DataSet ds = new DataSet("S");
            ds.Tables.Add(dt);
            string sSet = jh.Serialize(ds);
            // A DataSet is an object keyed by DataSetName, holding an array whose elements are
            // exactly each table's own serialization.
            Assert.Equal("{\"S\":[" + sTable + "]}", sSet);
            DataSet dsBack = jh.Deserialize<DataSet>(sSet);
            Assert.Equal("S", dsBack.DataSetName);
            Assert.Equal("ann", dsBack.Tables["Users"].Rows[0]["Name"]);
            // Column order survives the round trip, so the first column is still Id.
            Assert.Equal("Id", dsBack.Tables["Users"].Columns[0].ColumnName);
        }
    }
}
