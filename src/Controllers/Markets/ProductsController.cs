/*
 * Exposes the Product rows of MarketContext through three actions: list all, update a batch, and
 * add one. Every action first makes sure the database exists. The two POST actions return the
 * number of rows that SaveChangesAsync wrote.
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
    public class ProductsController : ControllerBase
    {
        private readonly MarketContext _context;

        public ProductsController(MarketContext context)
        {
            _context = context;
        }

        // GET: api/Products/list
        [HttpGet("list")]
        public async Task<IActionResult> Get()
        {
            bool x = await _context.Database.EnsureCreatedAsync();
            return Ok(_context.Products.ToList());
        }

        // POST: api/Products/list
        [HttpPost("list")]
        public async Task<IActionResult> Set([FromBody] List<Product> value)
        {
            bool x = await _context.Database.EnsureCreatedAsync();
            // UpdateRange marks each entity as modified; in EF Core an entity whose generated key
            // is unset is tracked as added instead, so the batch can mix updates and inserts.
            _context.UpdateRange(value);
            int y = await _context.SaveChangesAsync();
            return Ok(y);
        }

        // POST: api/Products/add
        [HttpPost("add")]
        public async Task<IActionResult> Add([FromBody] Product value)
        {
            bool x = await _context.Database.EnsureCreatedAsync();
            // The new product is tracked as added, and the returned count is 1 when the save
            // succeeds.
            await _context.AddAsync(value);
            int y = await _context.SaveChangesAsync();
            return Ok(y);
        }


    }
}
