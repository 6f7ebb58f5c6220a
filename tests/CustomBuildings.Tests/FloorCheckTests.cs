/*
 * Tests FloorCheck on small hand-built floor-plan JSON. Repair must drop stray tile and room nodes
 * and rewrite room types. OpenBalconyEdges must add open edges between open-air cells and their
 * neighbours. Each test reads the result straight from the JsonObjects it passed in, because both
 * methods change those objects in place.
 */
using System.Text.Json.Nodes;
using CustomBuildings.Shared;
using Xunit;

namespace CustomBuildings.Tests;

public class FloorCheckTests
{
    private static JsonObject Node(int x, int y) => new() { ["f_c"] = new JsonObject { ["x"] = x, ["y"] = y } };

    [Fact]
    public void RepairRemovesStraysAndFixesRoomTypes()
    {
        var plan = new JsonObject
        {
            ["size"] = new JsonObject { ["x"] = 1, ["y"] = 1 },
            ["t_d"] = new JsonArray(Node(0, 0), Node(7, 2)),
            ["a_d"] = new JsonArray(new JsonObject
            {
                ["p_n"] = "Flat",
                ["vs"] = new JsonArray(new JsonObject
                {
                    ["r_d"] = new JsonArray(
                        new JsonObject { ["l"] = "ApartmentKitchen", ["n_d"] = new JsonArray(Node(5, 5), Node(21, 0)) },
                        new JsonObject { ["l"] = 3, ["n_d"] = new JsonArray() })
                })
            })
        };

        // Repair changes plan itself, and the asserts below read plan rather than a returned copy.
        var log = FloorCheck.Repair(plan);

        Assert.Single(plan["t_d"]!.AsArray());
        var rooms = plan["a_d"]![0]!["vs"]![0]!["r_d"]!.AsArray();
        Assert.Equal("Kitchen", (string?)rooms[0]!["l"]);
        Assert.Equal("Null", (string?)rooms[1]!["l"]);
        Assert.Single(rooms[0]!["n_d"]!.AsArray());
        // There are four log lines for the four changes checked above: one tile and one room node
        // dropped, and two room types rewritten, "ApartmentKitchen" to "Kitchen" and the number 3
        // to "Null".
        Assert.Equal(4, log.Count);
    }

    [Fact]
    public void OpenAirCellsNextToTheBorderGetAnOpenEdgeOnBothSides()
    {
        JsonObject Unit(string preset, JsonObject node) => new()
        {
            ["p_n"] = preset,
            ["vs"] = new JsonArray(new JsonObject { ["r_d"] = new JsonArray(new JsonObject { ["n_d"] = new JsonArray(node) }) })
        };
        JsonObject inside = Node(3, 10), border = Node(2, 10), walled = Node(10, 3), wallBorder = Node(10, 2);
        walled["w_d"] = new JsonArray(new JsonObject { ["w_o"] = new JsonObject { ["x"] = 0, ["y"] = -0.5 }, ["p_n"] = "Wall" });
        var root = new JsonObject { ["a_d"] = new JsonArray(Unit("Rooftop", inside), Unit("Yard", border), Unit("Rooftop", walled), Unit("Rooftop", wallBorder)) };

        // Only the Rooftop–Yard pair at (3,10) and (2,10) gets an edge, so the count is 1. Inside
        // gets a NothingWall, and border gets a wall offset +0.5 in x, toward inside. The pair at
        // (10,3) and (10,2) already has a wall on walled's side at y −0.5, so wallBorder gets no
        // w_d.
        Assert.Equal(1, FloorCheck.OpenBalconyEdges(root, 21, 21));
        Assert.Equal(FloorCheck.NothingWall, (string?)inside["w_d"]![0]!["p_n"]);
        Assert.Equal(0.5, (double)border["w_d"]![0]!["w_o"]!["x"]!);
        Assert.Null(wallBorder["w_d"]);
    }
}
