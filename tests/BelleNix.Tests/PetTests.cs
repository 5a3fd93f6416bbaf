using System;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace BelleNix.Tests
{
    // SelectionTests sets CommandEngine.BridgeDirectory too.
    [Collection("BridgeDirectory")]
    public class PetTests
    {
        [Fact]
        public void PetActionsChangeTheWindowAndAClickAsksForTheClickAction()
        {
            using (var bridge = new HelperBridge())
            {
                // Set before any pet action, so the click request lands in this bridge's folder.
                CommandEngine.BridgeDirectory = bridge.Folder;
                string clicks = Path.Combine(bridge.Folder, "PetClick");
                SelectionTests.OnUiThread(() =>
                {
                    // Not shown before a config enables it.
                    PetForm.HandleAction("pet:set", "{\"state\":\"thinking\"}");
                    Assert.DoesNotContain(Application.OpenForms.OfType<PetForm>(), f => f.Visible);
                    PetForm.HandleAction("pet:config", "{\"enabled\":true,\"size\":256,\"alwaysOnTop\":true,\"clickAction\":\"new_window\",\"bubbleCorner\":\"rounded\",\"animEnabled\":true}");
                    PetForm pet = Application.OpenForms.OfType<PetForm>().Single();
                    try
                    {
                        Assert.True(pet.Visible);
                        Assert.True(pet.TopMost);
                        // Sizes go through SelectionDpi.Scale, so the check holds at any display
                        // scaling.
                        Assert.Equal(SelectionDpi.Scale(new Size(256, 256)), pet.Size);
                        Assert.Equal("thinking", pet.Text);

                        PetForm.HandleAction("pet:bubble", "{\"text\":\"欸……刚刚突然忘了我想干嘛了。\"}");
                        PetBubbleForm bubble = Application.OpenForms.OfType<PetBubbleForm>().Single();
                        Assert.True(bubble.Visible);
                        Assert.Equal("欸……刚刚突然忘了我想干嘛了。", bubble.Text);
                        // A rounded bubble gets a Region. After the square config below, the
                        // region is null.
                        Assert.NotNull(bubble.Region);

                        // An unknown size falls back to the app's default, 192.
                        PetForm.HandleAction("pet:config", "{\"enabled\":true,\"size\":100,\"alwaysOnTop\":false,\"clickAction\":\"temporary\",\"bubbleCorner\":\"square\",\"animEnabled\":false}");
                        Assert.False(pet.TopMost);
                        Assert.Equal(SelectionDpi.Scale(new Size(192, 192)), pet.Size);
                        PetForm.HandleAction("pet:bubble", "{\"text\":\"直角\"}");
                        Assert.Null(bubble.Region);

                        // Old click files are cleared so that Single() finds only this click.
                        foreach (string file in Directory.GetFiles(clicks)) File.Delete(file);
                        pet.SendClick();
                        string click = File.ReadAllText(Directory.GetFiles(clicks, "*.req.json").Single());
                        // The click carries the clickAction from the latest config, not the first.
                        Assert.Equal("temporary", CommandEngine.ReadJsonField(click, "action"));
                        DateTimeOffset time = DateTimeOffset.Parse(CommandEngine.ReadJsonField(click, "time"), CultureInfo.InvariantCulture);
                        Assert.True(Math.Abs((DateTimeOffset.UtcNow - time).TotalSeconds) < 30);

                        PetForm.HandleAction("pet:set", "{\"state\":\"hide\"}");
                        Assert.False(pet.Visible);
                        Assert.False(bubble.Visible);
                    }
                    finally
                    {
                        // OpenForms is process-wide. A pet left open would break the Single()
                        // lookups in later tests.
                        pet.Dispose();
                    }
                });
            }
        }

        [Fact]
        public void HelperTellsTheAppWhenItShowsOrHidesThePet()
        {
            using (var bridge = new HelperBridge())
            {
                bridge.StartHelper();
                bridge.Send("p1.req", "{\"id\":\"p1\",\"action\":\"pet:config\",\"enabled\":true,\"size\":128,\"alwaysOnTop\":true,\"clickAction\":\"main\",\"bubbleCorner\":\"rounded\",\"animEnabled\":false}");
                // The helper reports each visibility change as a request in PetClick.
                Assert.Equal("{\"visible\":true}", TakeRequest(bridge));
                bridge.Send("p2.req", "{\"id\":\"p2\",\"action\":\"pet:set\",\"state\":\"hide\"}");
                Assert.Equal("{\"visible\":false}", TakeRequest(bridge));
                // Fire and forget: no response is written.
                Assert.False(File.Exists(Path.Combine(bridge.Folder, "p1.resp.json")));
            }
        }

        /// <summary>The one request in PetClick\ (deleted, as the app does), or null after 10 s.</summary>
        private static string TakeRequest(HelperBridge bridge)
        {
            string folder = Path.Combine(bridge.Folder, "PetClick");
            // Polls every 100 ms and gives up after 10 s.
            for (int waited = 0; waited < 10000; waited += 100)
            {
                string file = Directory.Exists(folder) ? Directory.GetFiles(folder, "*.req.json").SingleOrDefault() : null;
                if (file != null)
                {
                    string json = File.ReadAllText(file);
                    // Deleted so that the next call can only see the next request.
                    File.Delete(file);
                    return json;
                }
                Thread.Sleep(100);
            }
            return null;
        }
    }
}
