/*
 * Serves Leverage rows as pages over a window of ids and bulk-inserts new rows, optionally
 * emptying the table first. The page size comes from a "page-size" request header, defaulting to
 * 100. Each window starts at the lowest stored id, and its bounds and page count go back as
 * response headers. SetPage can call ResetDatabase, which deletes every row and then, through
 * ClearKey and GetTableName, sets the MySQL auto-increment counter back to 1.
 */
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.EntityFrameworkCore;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;

using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Parameters;

namespace DOTNET_projecty_api_2.Controllers.Framework
{
	[Route("api/[controller]")]
	[ApiController]
	public class LeveragesController : Controller
	{
		private readonly DataContext _context;
		public LeveragesController(DataContext context)
		{
			_context = context;
			// Blocks on EnsureCreatedAsync so the schema exists before any action queries the
			// table.
			_ = _context.Database.EnsureCreatedAsync().Result;
		}
		#region set-up

		[HttpGet("search/issues")]
		public async Task<IActionResult> GetSearch(string q, string sort, string order, int page)
		{
			#region set-up
			string[] q_headers = Request.Headers["page-size"];
			string sPage = q_headers.FirstOrDefault();
			int size = 0, val = 0, outNum = 0;
			if (int.TryParse(sPage, out outNum)) { size = outNum; }
			// A missing, non-numeric, zero or negative header falls back to 100 rows per page.
			if (size <= 0) { size = 100; }
			#endregion

			#region search
			// The empty case returns early because the First calls below throw on an empty
			// sequence.
			if (!_context.Leverages.Any())
			{
				Response.Headers.Add("begin-id", 0.ToString());
				Response.Headers.Add("end-id", 0.ToString());
				Response.Headers.Add("total-pages", 0.ToString());
				List<Leverage> empty = new List<Leverage>();
				return Ok(new LeverageApi() { items = empty.ToArray(), total_count = 0 });
			}

			int indexMax = _context.Leverages.OrderByDescending(x => x.LeverageId).First().LeverageId;
			int indexMin = _context.Leverages.OrderBy(x => x.LeverageId).First().LeverageId;
			int range = indexMax - indexMin + 1;
			val = indexMin;
			int maxs = indexMax;

			val = page - 1;
			// Ceiling division: ids 5..254 give a range of 250, and with size 100 that is
			// (250+99)/100 = 3 pages.
			int totalPage = (range + size - 1) / size;
			// Here page is 1-based. With min id 5 and size 100, page 2 gives begin 105 and end
			// 205, exclusive. A page of 0 starts the window below the lowest id.
			int indexBegin = indexMin + (size * val);
			int indexEnd = indexBegin + size;
			// The window covers ids, not rows, so gaps in the ids make a page hold fewer than size
			// rows.
			List<Leverage> results = await _context.Leverages.Where(x => x.LeverageId >= indexBegin && x.LeverageId < indexEnd).ToListAsync();
			Response.Headers.Add("begin-id", indexBegin.ToString());
			Response.Headers.Add("end-id", indexEnd.ToString());
			Response.Headers.Add("total-pages", totalPage.ToString());
			await Task.CompletedTask;
			#endregion
			// total_count is the real row count, which can be less than the id range used for
			// totalPage.
			LeverageApi result = new LeverageApi() { items = results.ToArray(), total_count = _context.Leverages.Count() };
			return Ok(result);
		}

		#region Page
		[HttpGet("page")]
		public async Task<IActionResult> GetPage(int value)
		{
			#region set-up
			string[] q_headers = Request.Headers["page-size"];
			string sPage = q_headers.FirstOrDefault();
			int pageValue = value;
			int size = 0, outNum = 0;
			if (int.TryParse(sPage, out outNum)) { size = outNum; }
			if (size <= 0) { size = 100; }
			#endregion

			#region search
			if (!_context.Leverages.Any())
			{
				Response.Headers.Add("begin-id", 0.ToString());
				Response.Headers.Add("end-id", 0.ToString());
				Response.Headers.Add("total-pages", 0.ToString());
				List<Leverage> empty = new List<Leverage>();
				// Unlike GetSearch, this returns a bare list rather than a LeverageApi wrapper.
				return Ok(empty);
			}

			int indexMax = _context.Leverages.OrderByDescending(x => x.LeverageId).First().LeverageId;
			int indexMin = _context.Leverages.OrderBy(x => x.LeverageId).First().LeverageId;
			int range = indexMax - indexMin + 1;
			int minimum = indexMin;
			int maxs = indexMax;

			pageValue = value;
			int totalPage = (range + size - 1) / size;
			// Here value is 0-based. With min id 5 and size 100, value 1 gives ids 105 up to but
			// not including 205.
			int indexBegin = minimum + (pageValue * size);
			int indexEnd = indexBegin + size;
			List<Leverage> results = await _context.Leverages.Where(x => x.LeverageId >= indexBegin && x.LeverageId < indexEnd).ToListAsync();
			Response.Headers.Add("begin-id", indexBegin.ToString());
			Response.Headers.Add("end-id", indexEnd.ToString());
			Response.Headers.Add("total-pages", totalPage.ToString());
			await Task.CompletedTask;
			#endregion

			return Ok(results);
		}

		[HttpPost("page")]
		public async Task<IActionResult> SetPage([FromBody] List<Leverage> values, [BindRequired] int value)
		{
			#region request-heaader
			string[] q1 = Request.Headers["begin-id"];
			string[] q2 = Request.Headers["end-id"];
			string[] q3 = Request.Headers["total-pages"];

			int minID = 0;
			int maxID = 0;
			int totalPage = 0;
			string begin = q1.FirstOrDefault();
			string end = q2.FirstOrDefault();
			string total = q3.FirstOrDefault();
			int outNum = 0;

			if (int.TryParse(begin, out outNum)) { minID = outNum; }
			if (int.TryParse(end, out outNum)) { maxID = outNum; }
			if (int.TryParse(total, out outNum)) { totalPage = outNum; }
			#endregion
			#region Create Item in Database
			// A value of 0 empties the table and resets its key counter before inserting.
			if (value == 0)
				ResetDatabase();
			#endregion

			int res = 0;
			#region insert
			if (values.Count > 0)
			{
				List<Leverage> data = _context.Leverages.ToList();
				List<string> names = new List<string>();
				List<int> ids = new List<int>();
				foreach (Leverage l in data) { names.Add(l.LeverageName); ids.Add(l.LeverageId); }

				List<Leverage> list = new List<Leverage>();
				foreach (Leverage l in values)
				{
					// A row is skipped if its name or its nonzero id already exists. Adding each
					// accepted row to names and ids also drops repeats within the same batch. Id 0
					// is exempt from the id check.
					if (!names.Contains(l.LeverageName) && (l.LeverageId == 0 || !ids.Contains(l.LeverageId)))
					{
						names.Add(l.LeverageName);
						ids.Add(l.LeverageId);
						list.Add(l);
					}
				}
				if (list.Count > 0)
				{
					_context.Leverages.AddRange(list);
					// res is the number of state entries SaveChangesAsync wrote, which stays 0
					// when nothing was inserted.
					res = await _context.SaveChangesAsync();
				}
			}
			// Reports the id bounds after any insert, or 0 for both when the table is empty.
			if (_context.Leverages.Any())
			{
				int max = _context.Leverages.OrderByDescending(x => x.LeverageId).First().LeverageId;
				int min = _context.Leverages.OrderBy(x => x.LeverageId).First().LeverageId;
				Response.Headers.Add("max-id", max.ToString());
				Response.Headers.Add("min-id", min.ToString());
			}
			else
			{
				Response.Headers.Add("max-id", 0.ToString());
				Response.Headers.Add("min-id", 0.ToString());
			}

			await Task.CompletedTask;
			#endregion
			return Ok(res);
		}
		#endregion
		#endregion

		#region Assistant-method
		/// <summary>
		/// Both branches reset the counter to 1. Only a non-empty table is deleted from first.
		/// </summary>
		private void ResetDatabase()
		{
			if (_context.Leverages.Any())
			{
				_context.Leverages.RemoveRange(_context.Leverages.ToList());
				_ = _context.SaveChangesAsync().Result;
				ClearKey<Leverage>(1);
			}
			else
			{
				ClearKey<Leverage>(1);
			}
		}

		/// <summary>
		/// Acts only on MySQL. With any other provider the method does nothing.
		/// </summary>
		private void ClearKey<T>(int value)
		{
			#region
			if (_context.Database.IsMySql())
			{
				#region Using-Database
				using (DbCommand sql = _context.Database.GetDbConnection().CreateCommand())
				{

					// Opens the connection only if it was closed, and the finally block closes it
					// only in that case. A connection that EF Core already had open stays open.
					bool state = sql.Connection.State == ConnectionState.Open;
					if (state == false)
						sql.Connection.Open();
					try
					{
						sql.CommandText = $@"ALTER TABLE {GetTableName<T>()} AUTO_INCREMENT = {value};";
						object obj = sql.ExecuteScalar();
					}
					finally
					{
						if (state == false)
							sql.Connection.Close();
					}
				}
				#endregion
				_ = _context.SaveChangesAsync().Result;
			}
			#endregion
		}

		/// <summary>
		/// Maps an entity type to a fixed table name. Any type not listed yields an empty string.
		/// </summary>
		private string GetTableName<T>()
		{
			if (typeof(T) == typeof(Currency))
				return "Currencies";
			if (typeof(T) == typeof(Deposit))
				return "Deposits";
			if (typeof(T) == typeof(Expert))
				return "Experts";
			if (typeof(T) == typeof(Leverage))
				return "Leverages";
			if (typeof(T) == typeof(Period))
				return "Periods";
			if (typeof(T) == typeof(Symbol))
				return "Symbols";
			if (typeof(T) == typeof(TotalDay))
				return "TotalDays";

			return string.Empty;
		}
		#endregion
	}
}
