/*
 * Exposes the Solution rows of MarketContext through three actions: list all, update a batch, and
 * add one. Every action first ensures the database exists. The two POST actions return the number
 * of rows that SaveChangesAsync wrote.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;
using DOTNET_projecty_api_2.DataContexts;
using DOTNET_projecty_api_2.Models.Markets;

namespace DOTNET_projecty_api_2.Controllers.Markets
{
    [Route("api/[controller]")]
    [ApiController]
    public class SolutionsController : ControllerBase
    {
        private readonly MarketContext _context;

        public SolutionsController(MarketContext context)
        {
            _context = context;
        }

        // GET: api/Solutions/list
        [HttpGet("list")]
        public async Task<IActionResult> Get()
        {
            bool x = await _context.Database.EnsureCreatedAsync();
            return Ok(_context.Solutions.ToList());
        }

        // POST: api/Solutions/list
        [HttpPost("list")]
        public async Task<IActionResult> Set([FromBody] List<Solution> value)
        {
            bool x = await _context.Database.EnsureCreatedAsync();
            // UpdateRange marks each entity as modified; in EF Core an entity whose generated key
            // is unset is tracked as added instead, so one call can both update and insert.
            _context.UpdateRange(value);
            int y = await _context.SaveChangesAsync();
            return Ok(y);
        }

        // POST: api/Solutions/add
        [HttpPost("add")]
        public async Task<IActionResult> Add([FromBody] Solution value)
        {
            bool x = await _context.Database.EnsureCreatedAsync();
            // The new solution is tracked as added, and the returned count is 1 when the save
            // succeeds.
            await _context.AddAsync(value);
            int y = await _context.SaveChangesAsync();
            return Ok(y);
        }


    }
}
