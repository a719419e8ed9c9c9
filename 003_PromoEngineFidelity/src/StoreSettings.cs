using System;
using System.Data;
using System.Data.SqlClient;

namespace PromoEngine
{
    public static class StoreSettings
    {
        /// <summary>
        /// Reads a setting through the database's GetStoreSetting procedure for this store and
        /// register; the procedure stores the default when the setting is missing.
        /// </summary>
        public static string GetSettingFromDataBase(string connectionString, int storeId, int cashRegister, string name, string attribute, string description, string defaultValue, bool isSystemSetting)
        {
            using (SqlConnection connection = new SqlConnection(connectionString))
            {
                connection.Open();
                SqlCommand command = new SqlCommand("GetStoreSetting", connection);
                command.CommandType = CommandType.StoredProcedure;
                command.Parameters.AddWithValue("@StoreId", storeId);
                command.Parameters.AddWithValue("@CashRegister", cashRegister);
                command.Parameters.AddWithValue("@ParameterName", name);
                command.Parameters.AddWithValue("@ParameterAttribute", (object)attribute ?? DBNull.Value);
                command.Parameters.AddWithValue("@ParameterDescription", (object)description ?? DBNull.Value);
                command.Parameters.AddWithValue("@DefaultValue", (object)defaultValue ?? DBNull.Value);
                command.Parameters.AddWithValue("@IsSystemSetting", isSystemSetting);
                SqlParameter result = command.Parameters.Add("@Result", SqlDbType.VarChar, 4000);
                result.Direction = ParameterDirection.Output;
                command.ExecuteNonQuery();
                return result.Value as string;
            }
        }
    }
}
