/*
 * Defines the first EF Core migration for the SQLite store bound to StorageContext. Up creates a
 * single SystemInfoHistory table, Down drops it, and BuildTargetModel records the model shape the
 * database should match once Up has run. The migration ID in the attribute fixes this migration's
 * place in the ordered chain, so later migrations build on this table. Down must stay the exact
 * reverse of Up.
 */
using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Infrastructure;
using HealthMonitor.LocalStorage.Context;

#nullable disable

namespace HealthMonitor.LocalStorage.Migrations
{
    /// <inheritdoc />
    [DbContext(typeof(StorageContext))]
    [Migration("20240520085524_InitialCreate")]
    public class InitialCreate : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // Id is the only key, and every other column is NOT NULL except UpdatedAt, so inserts
            // must supply Name, Value and Content, even if only as empty strings.
            migrationBuilder.CreateTable(
                name: "SystemInfoHistory",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    SystemInfoType = table.Column<int>(type: "INTEGER", nullable: false),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Value = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false),
                    UpdatedAt = table.Column<DateTime>(type: "TEXT", nullable: true),
                    HealthStatus = table.Column<int>(type: "INTEGER", nullable: false),
                    Content = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SystemInfoHistory", x => x.Id);
                });
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // Removes the table and every row in it, undoing Up entirely.
            migrationBuilder.DropTable(
                name: "SystemInfoHistory");
        }

        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
            modelBuilder.HasAnnotation("ProductVersion", "8.0.5");

            // This model must list the same columns, types and nullability as Up: Content, Name
            // and Value are IsRequired to match their NOT NULL columns, and UpdatedAt is a
            // nullable DateTime.
            modelBuilder.Entity("HealthMonitor.LocalStorage.Models.SystemInfoHistory", b =>
                {
                    b.Property<int>("Id")
                        .ValueGeneratedOnAdd()
                        .HasColumnType("INTEGER");

                    b.Property<string>("Content")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<DateTime>("CreatedAt")
                        .HasColumnType("TEXT");

                    b.Property<int>("HealthStatus")
                        .HasColumnType("INTEGER");

                    b.Property<string>("Name")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.Property<int>("SystemInfoType")
                        .HasColumnType("INTEGER");

                    b.Property<DateTime?>("UpdatedAt")
                        .HasColumnType("TEXT");

                    b.Property<string>("Value")
                        .IsRequired()
                        .HasColumnType("TEXT");

                    b.HasKey("Id");

                    b.ToTable("SystemInfoHistory");
                });
        }
    }
}
