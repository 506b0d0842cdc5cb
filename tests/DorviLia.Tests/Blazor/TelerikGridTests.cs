/*
 * Renders Telerik's grid and form under bUnit and checks the markup after each simulated click,
 * change or submit. The grid gets 25 rows with paging by 10, sorting and a filter row. FirstCells
 * reads the Name column of the rows shown so far.
 */
using System.ComponentModel.DataAnnotations;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Forms;
using Telerik.Blazor;
using Telerik.Blazor.Components;

namespace DorviLia.Tests.Blazor
{
    public class TelerikGridTests : BunitContext
    {
        public class Row
        {
            [Required(ErrorMessage = "Name is required")]
            public string? Name { get; set; }
            public int Number { get; set; }
        }

        /// <summary>
        /// Name is "Room i" and Number is i for i from 1 to 25, so the two orders agree only when
        /// sorting by number.
        /// </summary>
        private static readonly List<Row> Rows = Enumerable.Range(1, 25).Select(i => new Row { Name = "Room " + i, Number = i }).ToList();

        private IRenderedComponent<TelerikGrid<Row>> RenderGrid() => Render<TelerikGrid<Row>>(ps => ps
            .Add(g => g.Data, Rows)
            .Add(g => g.Pageable, true)
            .Add(g => g.PageSize, 10)
            .Add(g => g.Sortable, true)
            .Add(g => g.FilterMode, GridFilterMode.FilterRow)
            .Add(g => g.GridColumns, (RenderFragment)(b =>
            {
                // These are render tree sequence numbers; Name is declared first, so it is the
                // first cell of each row.
                b.OpenComponent<GridColumn>(0);
                b.AddComponentParameter(1, "Field", nameof(Row.Name));
                b.CloseComponent();
                b.OpenComponent<GridColumn>(2);
                b.AddComponentParameter(3, "Field", nameof(Row.Number));
                b.AddComponentParameter(4, "Title", "No.");
                b.CloseComponent();
            })));

        /// <summary>
        /// Master rows only, so any detail or filter rows are not counted.
        /// </summary>
        private static List<string> FirstCells(IRenderedComponent<TelerikGrid<Row>> cut) =>
            cut.FindAll("tbody tr.k-master-row").Select(r => r.QuerySelector("td")!.TextContent).ToList();

        [Fact]
        public void Grid_PagesTheRows()
        {
            var cut = RenderGrid();
            Assert.Equal(10, FirstCells(cut).Count);
            Assert.Equal("Room 1", FirstCells(cut)[0]);

            cut.Find("button[title=Next]").Click();

            Assert.Equal("Room 11", FirstCells(cut)[0]);
            // 25 rows at 10 per page make three pages, and the last page holds the five rows 21 to
            // 25.
            cut.Find("button[title=Last]").Click();
            Assert.Equal(new[] { "Room 21", "Room 22", "Room 23", "Room 24", "Room 25" }, FirstCells(cut));
        }

        [Fact]
        public void Grid_SortsByTheClickedColumn_AscendingThenDescending()
        {
            var cut = RenderGrid();
            // A lambda finds the header again after each re-render instead of holding on to an
            // element that has been replaced.
            var header = () => cut.FindAll("th").Single(th => th.TextContent.StartsWith("No."));

            header().Click();
            Assert.Equal("Room 1", FirstCells(cut)[0]);
            // Descending order by the numeric Number puts Room 25 first; sorting by text would put
            // Room 9 first.
            header().Click();

            Assert.Equal("Room 25", FirstCells(cut)[0]);
            Assert.Equal("descending", header().GetAttribute("aria-sort"));
        }

        [Fact]
        public void Grid_FiltersTheRows_AndCountsThemInThePager()
        {
            var cut = RenderGrid();

            // The lowercase "room 2" still matches Room 2 and Room 20 to 25, seven rows in all,
            // while Room 12 does not match, so they fit on one page.
            cut.Find("input[aria-label='Filter Name']").Change("room 2");

            Assert.Equal(new[] { "Room 2", "Room 20", "Room 21", "Room 22", "Room 23", "Room 24", "Room 25" }, FirstCells(cut));
            Assert.Contains("of 7 items", cut.Markup);
        }

        [Fact]
        public void Form_ShowsTheValidationMessage_OnSubmit()
        {
            var model = new Row();
            // Name starts out null, so the Required rule on Row fails on submit.
            var cut = Render<TelerikForm>(ps => ps
                .Add(f => f.Model, model)
                .Add(f => f.FormValidation, (RenderFragment)(b =>
                {
                    // The DataAnnotationsValidator is what picks up the Required attribute.
                    b.OpenComponent<DataAnnotationsValidator>(0);
                    b.CloseComponent();
                }))
                .Add(f => f.FormItems, (RenderFragment)(b =>
                {
                    b.OpenComponent<FormItem>(0);
                    b.AddComponentParameter(1, "Field", nameof(Row.Name));
                    b.CloseComponent();
                })));

            cut.Find("form").Submit();

            Assert.Contains("Name is required", cut.Find(".k-form-error").TextContent);
            // The change is written into the model, and the error disappears once validation
            // passes.
            cut.Find("input#Name").Change("Room 1");
            Assert.Equal("Room 1", model.Name);
            Assert.DoesNotContain("Name is required", cut.Markup);
        }
    }
}
