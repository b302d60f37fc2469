#pragma warning disable CA1514

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using SelneVex.Data;

#nullable disable

namespace SelneVex.Migrations
{
    [DbContext(typeof(AppDbContext))]
    [Migration("20260606084216_InitialCreate")]
    public partial class InitialCreate : Migration
    {
    }
}
