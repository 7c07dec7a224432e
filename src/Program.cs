/*
 * Builds the web host, which registers controllers, two Entity Framework contexts over
 * MySQL-protocol connections, and Swagger, then maps controller routes and runs.
 */
using System;
using DOTNET_projecty_api_2.DataContexts;
using Microsoft.AspNetCore.Builder;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

var builder = WebApplication.CreateBuilder(args);
// One explicit MariaDB 10.11 version is shared by both contexts, so UseMySql does not have to
// connect to detect the server version.
var serverVersion = new MariaDbServerVersion(new Version(10, 11));

builder.Services.AddControllers();
// Each context reads its own named connection string; a missing name yields null.
builder.Services.AddDbContext<DataContext>(options =>
    options.UseMySql(builder.Configuration.GetConnectionString("DataContext"), serverVersion));
builder.Services.AddDbContext<MarketContext>(options =>
    options.UseMySql(builder.Configuration.GetConnectionString("MarketContext"), serverVersion));
builder.Services.AddEndpointsApiExplorer();
builder.Services.AddSwaggerGen();

var app = builder.Build();

// Swagger and its UI are enabled without any environment check.
app.UseSwagger();
app.UseSwaggerUI();
app.MapControllers();

app.Run();

public partial class Program
{
}
