/*
 * Drives the freezer and box endpoints. The first test lays out a freezer with an override and a
 * node label, then names, favourites, relocates and deletes a box. The other tests cover the
 * refusals for a box path outside the layout, for deleting a box type still in use and for a stale
 * freezer edit, and check that retyping a box keeps its name. Paths name nodes level by level with
 * dot-separated numbers, so 2.1 is the first child of node 2, as the rack view's first child
 * carrying the label Top shows.
 */
using System.Net.Http.Json;
using ObvaTix.Application.Storage;
using ObvaTix.Domain.Storage;

namespace ObvaTix.Tests.Api;

public class StorageApiTests(ApiFactory factory) : IClassFixture<ApiFactory>
{
    [Fact]
    public async Task A_freezer_is_laid_out_and_a_box_is_named_kept_moved_and_removed()
    {
        var admin = await factory.AdminAsync();
        var freezer = await LabSetup.FreezerAsync(admin, "Layout");
        var root = $"/api/freezers/{freezer.Id}";

        // Gives node 2 five children. The rack view fetched next must list exactly five.
        var added = await (await admin.PostAsJsonAsync($"{root}/overrides", new SetOverrideRequest("2", 5))).As<List<OverrideDto>>();
        await (await admin.PutAsJsonAsync("/api/freezers/nodes/label", new SetNodeLabelRequest(freezer.Id, "2.1", "Top"))).As<NodeLabelDto>();
        var rack = await (await admin.GetAsync($"{root}/nodes?path=2")).As<NodeViewDto>();
        var box = await LabSetup.BoxAsync(admin, freezer.Id, "2.4", 2);
        // Nulls leave the other box properties as they are, which the retype test also relies on.
        await (await admin.PutAsJsonAsync($"/api/boxes/{box.Id}", new UpdateBoxRequest("Serum A", null, null))).As<BoxDto>();
        await (await admin.PostAsJsonAsync("/api/favorites", new CreateFavoriteRequest(box.Id, "Mine"))).As<FavoriteDto>();
        // Relocation moves whatever boxes sit at 2.4, slot 2, to 1.1, slot 3, in the same freezer,
        // and the result counts the boxes moved.
        var moved = await (await admin.PostAsJsonAsync("/api/storage/relocate", new RelocateRequest(freezer.Id, "2.4", 2, freezer.Id, "1.1", 3))).As<RelocateResultDto>();
        var after = await (await admin.GetAsync($"/api/boxes/{box.Id}")).As<BoxDto>();
        // Deleting an override returns the overrides that remain, here none.
        var removed = await (await admin.DeleteAsync($"{root}/overrides/{added[0].Id}")).As<List<OverrideDto>>();

        Assert.Equal(5, rack.Children.Count);
        Assert.Equal("Top", rack.Children[0].Label);
        Assert.Empty(removed);
        Assert.Equal(1, moved.BoxesMoved);
        // After relocation the box's path and slot change, but it keeps its name and favourite
        // flag.
        Assert.Equal(("1.1", 3, "Serum A", true), (after.Path, after.Slot, after.Name, after.IsFavorite));
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await admin.DeleteAsync($"/api/boxes/{box.Id}")).StatusCode);
        // Deleting a freezer takes a JSON body holding the freezer name as confirmation.
        // DeleteAsync cannot send a body, so the request is built by hand and passed to SendAsync.
        Assert.Equal(System.Net.HttpStatusCode.NoContent, (await admin.SendAsync(new HttpRequestMessage(HttpMethod.Delete, root)
            { Content = JsonContent.Create(new DeleteFreezerRequest("Layout")) })).StatusCode);
    }

    [Fact]
    public async Task A_box_path_outside_the_layout_is_422()
    {
        var admin = await factory.AdminAsync();
        var freezer = await LabSetup.FreezerAsync(admin, "Small");

        // Path 9.1 lies outside this freezer's layout, so ensuring a box there is refused with
        // 422.
        var response = await admin.PostAsJsonAsync("/api/boxes/ensure", new EnsureBoxRequest(freezer.Id, "9.1", 1));

        Assert.Equal("box.invalid_slot", await response.Code(422));
    }

    [Fact]
    public async Task A_box_type_in_use_needs_a_replacement()
    {
        var admin = await factory.AdminAsync();
        var freezer = await LabSetup.FreezerAsync(admin, "InUse");
        // Reads the freezer's default box type. The freezer still uses it, so deleting it is
        // refused.
        var type = await (await admin.GetAsync($"/api/box-types/{freezer.DefaultBoxTypeId}")).As<BoxTypeDto>();
        // The update passes the version just read. Its success shows the type is current before
        // the delete is tried.
        await (await admin.PutAsJsonAsync($"/api/box-types/{type.Id}", new BoxTypeRequest("Renamed", 9, 9, [80], type.Version))).As<BoxTypeDto>();

        var delete = await admin.DeleteAsync($"/api/box-types/{type.Id}");

        Assert.Equal("boxType.in_use", await delete.Code(409));
    }

    [Fact]
    public async Task A_stale_edit_that_changes_only_the_levels_is_409()
    {
        var admin = await factory.AdminAsync();
        var freezer = await LabSetup.FreezerAsync(admin, "Stale");
        // Both edits send Version 1 and differ only in the rack count. A conflict can therefore
        // only come from the version check, not from some other changed field.
        FreezerRequest Edit(int racks) => new(freezer.Name, "", "Lab", -80m, "tube",
            [new LevelSpec("Rack", racks), new LevelSpec("Shelf", 3)], 5, freezer.DefaultBoxTypeId, Version: 1);

        var first = await (await admin.PutAsJsonAsync($"/api/freezers/{freezer.Id}", Edit(6))).As<FreezerSaveResultDto>();
        var stale = await admin.PutAsJsonAsync($"/api/freezers/{freezer.Id}", Edit(4));

        // The first save raises the version to 2, which leaves the second edit's version 1 stale.
        Assert.Equal(2, first.Freezer.Version);
        Assert.Equal("concurrency.conflict", await stale.Code(409));
    }

    [Fact]
    public async Task A_box_type_change_keeps_the_box_name()
    {
        var admin = await factory.AdminAsync();
        var box = await LabSetup.BoxAsync(admin, (await LabSetup.FreezerAsync(admin, "Retype")).Id, "1.1", 1);
        // Creates a second box type with a 10x10 grid and no disabled positions. The box holds no
        // samples, so it can switch to this type.
        var other = await (await admin.PostAsJsonAsync("/api/box-types", new BoxTypeRequest("Retype 10x10", 10, 10, []))).As<BoxTypeDto>();
        await (await admin.PutAsJsonAsync($"/api/boxes/{box.Id}", new UpdateBoxRequest("Kept", null, null))).As<BoxDto>();

        // Only the type is set here. The null name must keep the name given by the earlier update.
        var changed = await (await admin.PutAsJsonAsync($"/api/boxes/{box.Id}", new UpdateBoxRequest(null, other.Id, null))).As<BoxDto>();

        Assert.Equal(("Kept", other.Id), (changed.Name, changed.BoxTypeId));
    }
}
