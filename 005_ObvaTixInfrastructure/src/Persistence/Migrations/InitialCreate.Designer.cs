using ObvaTix.Infrastructure.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

#nullable disable

namespace ObvaTix.Infrastructure.Persistence.Migrations
{
    [DbContext(typeof(ObvaTixDbContext))]
    [Migration("20260929223414_InitialCreate")]
    partial class InitialCreate
    {
    }
}
