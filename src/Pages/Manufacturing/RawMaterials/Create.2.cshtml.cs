/*
 * Registers an active catalogue item as a raw material through a stored procedure and fills the
 * item dropdown on every response. GET only loads the list. POST checks model validity, runs the
 * procedure with the bound input and the caller's id, and reads back a duplicate flag. It then
 * shows an error or resets the form. Every exit path calls LoadDropdown because Items starts empty
 * on each request.
 */
using TalriVan.Infrastructure.Persistence;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.RazorPages;
using Microsoft.Data.SqlClient;
using System.Data;

namespace TalriVan.Pages.Manufacturing.RawMaterials
{
    [Authorize(Policy = "RawMaterial.Create")]
    public class CreateModel : PageModel
    {
        private readonly SqlConnectionFactory _factory;

        /// <summary>
        /// Not bound from the form, so it is empty until LoadDropdown runs in the current request.
        /// </summary>
        public List<ItemOption> Items { get; set; } = new();
        [BindProperty]
        public InputModel Input { get; set; } = new();

        public string? ErrorMessage { get; set; }


        public CreateModel(SqlConnectionFactory factory)
        {
            _factory = factory;
        }

        public void OnGet()
        {
            LoadDropdown();
        }


        public void OnPost()
        {
            if (!ModelState.IsValid)
            {
                LoadDropdown();
                return;
            }

            // Stays 0 when the batch returns no row, and that case is treated as a successful
            // insert.
            int duplicate = 0;
            try
            {
            // The output variables are declared inside the batch and only @Duplicate is selected
            // back, so the new id never reaches this page.
            const string sql = @"
DECLARE @NewId BIGINT;
DECLARE @Duplicate INT;

EXEC dbo.sp_RawMaterial_Create
     @ItemId       = @ItemId,
     @Description  = @Description,
     @ReorderLevel = @ReorderLevel,
     @CreatedBy    = @CreatedBy,
     @NewId        = @NewId OUTPUT,
     @Duplicate    = @Duplicate OUTPUT;
SELECT @Duplicate AS Duplicate;";

            using (var conn = _factory.Create())
            using (var cmd = new SqlCommand(sql, conn))
            {
                // Tries the "sub" claim, then NameIdentifier, and stores "0" when neither is
                // present.
                var userId = User?.FindFirst("sub")?.Value
                             ?? User?.FindFirst(System.Security.Claims.ClaimTypes.NameIdentifier)?.Value
                             ?? "0";

                cmd.Parameters.Add("@ItemId", SqlDbType.BigInt).Value = Input.ItemId;
                cmd.Parameters.Add("@Description", SqlDbType.NVarChar, 100)
                   .Value = (object?)(string.IsNullOrWhiteSpace(Input.Description) ? null : Input.Description) ?? DBNull.Value;
                cmd.Parameters.Add("@ReorderLevel", SqlDbType.Decimal).Value = Input.ReorderLevel;
                cmd.Parameters.Add("@CreatedBy", SqlDbType.NVarChar, 64).Value = userId;

                using var r = cmd.ExecuteReader();
                if (r.Read()) duplicate = Convert.ToInt32(r["Duplicate"]);
            }

            if (duplicate == 1)
            {
                ErrorMessage = "This item has already been added as a raw material.";
                LoadDropdown();
                return;
            }

            // Without clearing, the page would redisplay the posted values instead of the fresh
            // empty Input.
            ModelState.Clear();
            Input = new();
            LoadDropdown();
            return ;
            }
            catch (Exception ex)
            {
                ErrorMessage = "An error occurred while saving raw material: " + ex.Message;
                // This call is outside the try, so a failure while reloading items here propagates
                // out of OnPost.
                LoadDropdown();
                return;
            }
        }
        private void LoadDropdown()
        {
            // Clearing first keeps repeated calls within one request from listing items twice.
            Items.Clear();

            const string itemSql = @"
    SELECT ITEMID, ITEMNAME, SKU
    FROM dbo.I_ItemMaster
    WHERE IsActive = 1
    ORDER BY ITEMNAME;";

            using var con = _factory.Create();
            using var cmd = new SqlCommand(itemSql, con);
            using var dr = cmd.ExecuteReader();

            while (dr.Read())
            {
                Items.Add(new ItemOption
                {
                    ItemId = (long)dr["ITEMID"],
                    ItemName = dr["ITEMNAME"].ToString()!,
                    SKU = dr["SKU"] == DBNull.Value ? null : dr["SKU"].ToString()
                });
            }
        }

        public class ItemOption
        {
            public long ItemId { get; set; }
            public string ItemName { get; set; } = string.Empty;
            public string? SKU { get; set; }
        }

        public class InputModel
        {
            public long ItemId { get; set; }
            public decimal ReorderLevel { get; set; }
            public string? Description { get; set; }
        }

    }
}
