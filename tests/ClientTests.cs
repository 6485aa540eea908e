/*
 * Tests the game client with xUnit against a running server. ClientTests drive whole jobs. They
 * build a Client, hold keys and click buttons on its window or send events through Wait.Xdotool,
 * and advance it frame by frame with Step and StepUntil. They then check the client's state and
 * the messages that Wire peers receive; Expect(tag) hands back a message of that type already read
 * past its tag byte. ClientRuleTests reach single rules more directly: they read, set and call
 * members by name through Get, Set and Invoke, or build Gun and Player objects on their own. Most
 * test bodies run inside Wait.OnGameThread, and tests that change tiles on the server or the
 * static GLOBALS.CREATIVE_MODE put them back before they end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Xunit;
using _RENDAVAN;
using Color = System.Drawing.Color;

namespace Tests
{
    /// <summary>The client's jobs, each through GameNetworked joined to the real server where it goes over the network.</summary>
    public class ClientTests
    {
        /// <summary>
        /// xUnit builds a new instance of the class for each test, so Server.Run is called before
        /// every test here.
        /// </summary>
        public ClientTests()
        {
            Server.Run();
        }

        [Fact]
        public void StartAsksForNameAndAddressSavesThemOpensTheWindowAndConnects() => Wait.OnGameThread(() =>
        {
            File.Delete("player_name.txt");
            File.Delete("server_ip.txt");
            using (Client client = new Client("alice", false))
            {
                Assert.Equal("anon", client.ShownName);
                Assert.Equal("127.0.0.1", client.ShownAddress);
                Assert.Equal("alice", File.ReadAllText("player_name.txt"));
                Assert.Equal("127.0.0.1", File.ReadAllText("server_ip.txt"));
                Assert.Equal("hypercube", client.Window.Text);
                Assert.Equal(new Size(1024, 640), client.Window.ClientSize);
                client.StepUntil(() => client.Console.Contains("Connected: Connected"), "the connection");
                // Connection is first judged from the console text. The client's unique
                // identifier, in hex, must then begin a line of the server's connection list.
                string id = NetUtility.ToHexString(client.Get<NetClient>("s_client").UniqueIdentifier);
                Wait.Until(() => Server.Connections.Any(line => line.StartsWith(id)), "the connection in the server's list");
            }
            // A second start finds player_name.txt from the first and shows alice instead of anon.
            using (Client again = new Client("alice", false))
                Assert.Equal("alice", again.ShownName);
        });

        [Fact]
        public void JoinTakesRoomsItemsAndPlayersAndSpawnsAtASpawnPoint() => Wait.OnGameThread(() =>
        {
            using (Wire host = new Wire("host"))
            {
                // The bytes after the tag give room 3, position (5, 5, 5) and value 2. The
                // joiner's Cubes[3].tiles[5, 5, 5] is checked for 2 below, so room data set before
                // joining must reach a client that joins later.
                host.Send((byte)0x0a, (byte)3, (byte)5, (byte)5, (byte)5, (byte)2);
                // Item 26 is of type 13, the type the spawn test uses as a spawn point. It sits in
                // room 3 at X 10, Z 20, which is where the joiner must start; Y is not compared.
                host.AddItem(26, 13, new Vector3(10, -100, 20), 3);
                host.Expect(0x0d);
                using (Client client = new Client("joiner"))
                {
                    Assert.NotEqual(host.Index, client.Index);
                    Assert.Equal("host", client.Players[host.Index].name);
                    Assert.Equal(2, client.Cubes[3].tiles[5, 5, 5]);
                    Assert.Equal(13, client.Items[26].type);
                    Assert.Equal(3, client.Me.currentCubeIndex);
                    Assert.Equal(new[] { 10f, 20f }, new[] { client.Me.pos.X, client.Me.pos.Z });
                }
                // Removing the item and setting the tile back to 0 leaves the server as it was
                // before this test.
                host.RemoveItem(26);
                host.Send((byte)0x0a, (byte)3, (byte)5, (byte)5, (byte)5, (byte)0);
                host.Expect(0x0b);
            }
        });

        [Fact]
        public void KeysMoveJumpAndCrouchAndPositionsGoBothWays() => Wait.OnGameThread(() =>
        {
            using (Wire other = new Wire("other"))
            using (Client client = new Client("mover"))
            {
                client.Focus();
                Vector3 start = client.Me.pos;
                // Forward is -Z, so ten frames of W must take Z down by more than 10 while X stays
                // the same to two decimal places.
                client.Hold("w", 10);
                Assert.True(client.Me.pos.Z < start.Z - 10, "W moves forward");
                Assert.Equal(start.X, client.Me.pos.X, 2);

                Wait.Xdotool("keydown space");
                client.Step(5);
                Assert.True(client.Me.pos.Y > start.Y + 5, "Space jumps");
                Wait.Xdotool("keyup space");
                // While Ctrl is down, the player's Y extent must become 6.
                Wait.Xdotool("keydown ctrl");
                client.Step(2);
                Assert.Equal(6f, client.Me.ext.Y);
                Wait.Xdotool("keyup ctrl");

                // The first four bytes of the other player's copy of the position message are
                // skipped. The byte after them must be this client's index.
                NetIncomingMessage sent = other.Expect(0x05);
                sent.ReadInt32();
                Assert.Equal(client.Index, sent.ReadByte());

                // Positions carry a frame count. The one with 1000 sets X to 30. Then 999 (X -30)
                // and 1001 (X 40) are sent, and the client must end on 1001's position and frame
                // count.
                other.Move(new Vector3(30, -100, 30), 0, 1000);
                client.StepUntil(() => client.Players[other.Index].pos.X == 30, "a newer position");
                other.Move(new Vector3(-30, -100, 30), 0, 999);
                other.Move(new Vector3(40, -100, 30), 0, 1001);
                client.StepUntil(() => client.Players[other.Index].pos.X == 40, "the newest position");
                Assert.Equal(1001, client.Players[other.Index].frameCount);
            }
        });

        [Fact]
        public void NumberKeysSwitchOwnedGunsAndTheLeftButtonHitsAndShowsShots() => Wait.OnGameThread(() =>
        {
            using (Wire target = new Wire("target"))
            using (Client client = new Client("gunner"))
            {
                client.Focus();
                // Number keys count from 1, so key 3 selects slot 2. The player doesn't own slot
                // 2, so no switch message may reach the target.
                client.Hold("3", 2);
                Assert.False(target.Gets(0x0f), "gun 2 is not owned");
                client.Me.ownedGuns[1] = true;
                client.Hold("2", 2);
                NetIncomingMessage told = target.Expect(0x0f);
                // The switch message carries the client's index and the new slot, 1.
                Assert.Equal(new byte[] { client.Index, 1 }, new[] { told.ReadByte(), told.ReadByte() });
                // Switching takes frames: slot 1 must be the gun index and the state ready before
                // the shot.
                client.StepUntil(() => client.Get<int>("gunIndex") == 1 && client.Get<GunState>("gunState") == GunState.GUN_STATE_READY, "the switch");

                Vector3 me = client.Me.pos;
                // The target stands 100 units ahead on -Z in the same room, so the left click
                // fired next must hit it.
                target.Move(me + new Vector3(0, 0, -100), (byte)client.Me.currentCubeIndex, 1);
                client.StepUntil(() => client.Players[target.Index].pos.Z == me.Z - 100, "the target in place");
                client.Click(1);

                // The hit message reads: shooter index, two flags that are both true, target
                // index, then a damage of 15 for slot 1 at this range.
                NetIncomingMessage hit = target.Expect(0x06);
                Assert.Equal(client.Index, hit.ReadByte());
                Assert.True(hit.ReadBoolean());
                Assert.True(hit.ReadBoolean());
                Assert.Equal(target.Index, hit.ReadByte());
                Assert.Equal(15, hit.ReadByte());
                // A trail message with the shooter's index and slot 1 follows the hit.
                NetIncomingMessage trail = target.Expect(0x10);
                Assert.Equal(new byte[] { client.Index, 1 }, new[] { trail.ReadByte(), trail.ReadByte() });

                List<Particle> particles = client.Cubes[client.Me.currentCubeIndex].particles;
                // Sixty frames pass before the target sends its own trail and then, for slot 6, an
                // explosion. The room's particle list must gain particles, and the explosion's
                // particle must have scale 100.
                client.Step(60);
                target.Send((byte)0x10, target.Index, (byte)0, me.X, me.Y, me.Z - 100, 0f, 0f, 1f, 50f);
                client.StepUntil(() => particles.Count > 0, "the other's shot trail");
                target.Send((byte)0x11, target.Index, (byte)6, me.X, me.Y, me.Z - 100, (byte)client.Me.currentCubeIndex, 0f, 0f, 0f, 1f);
                client.StepUntil(() => particles.Any(p => p.scale.X == 100f), "the other's explosion");
            }
        });

        [Fact]
        public void DamageHurtsAndKillsTheDeadComeBackAndHealthAbove100Drains() => Wait.OnGameThread(() =>
        {
            using (Wire enemy = new Wire("enemy"))
            using (Client client = new Client("victim"))
            {
                enemy.Send((byte)0x06, enemy.Index, true, true, client.Index, (byte)30);
                // A hit of 30 takes health from 100 to 70. Owning slot 4 before the next, fatal
                // hit of 80 lets the check after the return show that dying takes the extra guns
                // away.
                client.StepUntil(() => client.Me.health == 70, "the damage");
                client.Me.ownedGuns[4] = true;

                enemy.Send((byte)0x06, enemy.Index, true, true, client.Index, (byte)80);
                client.StepUntil(() => client.Get<bool>("playerIsDead"), "the death");
                int died = client.Get<int>("frameCounter");
                client.StepUntil(() => !client.Get<bool>("playerIsDead"), "the return", 10000);
                // The return must come 180 or 181 frames after the death, which is three seconds
                // at the 60 frames a second expected by the frame-rate test.
                Assert.InRange(client.Get<int>("frameCounter") - died, 180, 181);
                NetIncomingMessage position;
                // After the return, position messages are read until one has a 0 byte after 42
                // skipped bytes (4 + 1 + 12 + 1 + 16 + 8). Only then are health 100 and the single
                // starting gun checked.
                do
                {
                    position = enemy.Expect(0x05);
                    for (int skipped = 0; skipped < 4 + 1 + 3 * 4 + 1 + 4 * 4 + 2 * 4; skipped++)
                        position.ReadByte();
                } while (position.ReadByte() != 0);
                Assert.Equal(100, client.Me.health);
                Assert.Equal(new[] { true, false, false, false, false, false, false, false }, client.Me.ownedGuns);

                // Health over 100 drains: 61 frames from 150 must leave 149.
                client.Me.health = 150;
                client.Step(61);
                Assert.Equal(149, client.Me.health);

                client.Me.health = 20;
                client.Step();
                // At health 20 the heartbeat volume must be 1 - 10/35, about 0.714, to three
                // places.
                Assert.Equal(1f - 10f / 35f, client.Get<SoundEffectInstance>("soundHeartBeat").Volume, 3);
            }
        });

        [Fact]
        public void WalkingOntoAnItemPicksItUp() => Wait.OnGameThread(() =>
        {
            using (Wire host = new Wire("host"))
            using (Client client = new Client("picker"))
            {
                // Item 25 of type 1 is placed on the player and is taken at once. Slot 1 becomes
                // owned and selected, the item is disabled and the console logs it.
                host.AddItem(25, 1, client.Me.pos, client.Me.currentCubeIndex);
                client.StepUntil(() => client.Me.ownedGuns[1] && client.Get<int>("gunIndex") == 1, "the nailgun picked up and taken");
                Assert.False(client.Items[25].enabled);
                Assert.Contains("Item disabled", client.Console);
                host.RemoveItem(25);
            }
        });

        [Fact]
        public void FragsReplaceTheTotalAndShowTheKillAndTheFrameRateIsCounted() => Wait.OnGameThread(() =>
        {
            using (Wire rival = new Wire("rival"))
            using (Client client = new Client("scorer"))
            {
                // The message carries the killer's index, the new total of 7, which replaces the
                // stored frags, and the victim's index. The last chat message must read "rival
                // KILLED scorer".
                rival.Send((byte)0x07, rival.Index, 7, client.Index);
                client.StepUntil(() => client.Players[rival.Index].frags == 7, "the frags");
                Assert.Equal("rival KILLED scorer", client.Get<List<Message>>("messages").Last().text);

                client.Step(130);
                // After 130 more frames, the single FrameRateCounter among the game's components
                // must read 60.
                Assert.Equal(60, client.Game.Components.OfType<FrameRateCounter>().Single().frameRate);
            }
        });

        [Fact]
        public void CreativeModeFliesAddsWheelTilesAndGivesEveryGun() => Wait.OnGameThread(() =>
        {
            using (Wire watcher = new Wire("watcher"))
            using (Client client = new Client("builder"))
            {
                client.Focus();
                // O turns the static creative mode on, G then turns both gravity and collisions
                // off, and three frames of Q must raise Y by more than 3.
                client.Hold("o", 2);
                Assert.True(GLOBALS.CREATIVE_MODE);
                client.Hold("g", 2);
                Assert.False(client.Get<bool>("isGravity") || client.Get<bool>("isCollisions"));
                float y = client.Me.pos.Y;
                client.Hold("q", 3);
                Assert.True(client.Me.pos.Y > y + 3, "Q flies up");

                // Looking down at pitch -1.5, a wheel click (X button 4) and then a right click
                // (button 3) add a tile. The tile message's fifth byte must be the value 2.
                client.Me.updownRot = -1.5f;
                client.Step();
                Wait.Xdotool("click 4");
                client.Step();
                client.Click(3);
                NetIncomingMessage tile = watcher.Expect(0x0b);
                byte[] edit = Enumerable.Range(0, 5).Select(i => tile.ReadByte()).ToArray();
                Assert.Equal(2, edit[4]);

                // In creative mode P gives every gun instead of saving. Key 8 then selects slot 7,
                // and its trail message must name slot 7.
                client.Hold("p", 2);
                Assert.All(client.Me.ownedGuns, Assert.True);
                client.Hold("8", 2);
                client.StepUntil(() => client.Get<int>("gunIndex") == 7 && client.Get<GunState>("gunState") == GunState.GUN_STATE_READY, "slot 7");
                client.Click(1);
                NetIncomingMessage shot = watcher.Expect(0x10);
                shot.ReadByte();
                Assert.Equal(7, shot.ReadByte());
                // CREATIVE_MODE is static and would carry into later tests, so it is set back
                // here. The added tile is also cleared on the server by sending value 0.
                GLOBALS.CREATIVE_MODE = false;
                watcher.Send((byte)0x0a, edit[0], edit[1], edit[2], edit[3], (byte)0);
            }
        });

        [Fact]
        public void PSavesTheRoomsAndLLoadsThem() => Wait.OnGameThread(() =>
        {
            using (Client client = new Client("saver"))
            {
                client.Focus();
                // With hc00 gone, L must report a failed load. P then writes 8 × 16 × 16 × 16 × 4
                // = 131072 bytes, and L must restore the value 2 that was overwritten after the
                // save.
                File.Delete("hc00");
                client.Hold("l", 2);
                Assert.Contains("Load failed", client.Console);
                client.Cubes[4].tiles[1, 2, 3] = 2;
                client.Hold("p", 2);
                Assert.Equal(8 * 16 * 16 * 16 * 4, new FileInfo("hc00").Length);

                client.Cubes[4].tiles[1, 2, 3] = 0;
                client.Hold("l", 2);
                Assert.Equal(2, client.Cubes[4].tiles[1, 2, 3]);
            }
        });

        [Fact]
        public void F11AndTheAutomaticShotWriteScreenshots() => Wait.OnGameThread(() =>
        {
            // F11 must write a 1024 × 640 PNG named screenshot__*, and its pixel at (500, 300)
            // must be RGB 26, 26, 26.
            string folder = Path.Combine(Server.Root, "screenshots");
            Directory.CreateDirectory(Path.Combine(folder, "autoshots"));
            using (Client client = new Client("photographer"))
            {
                client.Focus();
                client.Hold("F11", 2);
                string shot = Directory.GetFiles(folder, "screenshot__*.png").First();
                using (Bitmap image = new Bitmap(shot))
                {
                    Assert.Equal(new Size(1024, 640), image.Size);
                    Assert.Equal(Color.FromArgb(26, 26, 26).ToArgb(), image.GetPixel(500, 300).ToArgb());
                }

                // Setting _autoshotFrameCount two frames ahead and stepping three frames passes
                // that frame, so an auto_*.png must appear in autoshots.
                client.Set("_autoshotFrameCount", client.Get<int>("frameCounter") + 2);
                client.Step(3);
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(folder, "autoshots"), "auto_*.png"));
            }
        });

        [Fact]
        public void EscExitsAndAPlayerWhoLeavesDisappears() => Wait.OnGameThread(() =>
        {
            // The leaver is not in a using block because it is disposed midway. The client must
            // then set its Players entry to null and log the disconnect.
            Wire leaver = new Wire("leaver");
            using (Client client = new Client("stayer"))
            {
                Assert.Contains("Connected", client.Console);
                Assert.Equal("leaver", client.Players[leaver.Index].name);
                leaver.Dispose();
                client.StepUntil(() => client.Players[leaver.Index] == null, "the leaver gone");
                Assert.Contains("Player disconnected: leaver", client.Console);

                client.Focus();
                Wait.Xdotool("keydown Escape");
                // Run blocks until the game ends. The background thread closes the window after
                // 3000 ms so a missed Escape can't hang the run, and in that case the clock fails
                // the assertion.
                Stopwatch clock = Stopwatch.StartNew();
                bool ended = false;
                new System.Threading.Thread(() =>
                {
                    System.Threading.Thread.Sleep(3000);
                    if (!ended)
                        client.Window.BeginInvoke((Action)client.Window.Close);
                }) { IsBackground = true }.Start();
                client.Game.Run();
                ended = true;
                Wait.Xdotool("keyup Escape");
                Assert.True(clock.ElapsedMilliseconds < 3000, "Esc ends the game");
            }
        });

        [Fact]
        public void SendChatsToTheServerAndTheOtherClientsReportIt() => Wait.OnGameThread(() =>
        {
            using (Client hearer = new Client("hearer"))
            using (Client talker = new Client("talker"))
            {
                // The talker's Send goes through the server, and the hearer's console must then
                // contain " said: hello there".
                talker.Game.Send("hello there");
                hearer.StepUntil(() => hearer.Console.Contains(" said: hello there"), "the chat");
            }
        });
    }

    /// <summary>The rules that the client's jobs rest on.</summary>
    public class ClientRuleTests
    {
        public ClientRuleTests()
        {
            Server.Run();
        }

        [Fact]
        public void DamageFallsWithRangeAndStopsPastTheMaximum()
        {
            Gun gun = new Gun();
            // With SetDamage(20, 12, 5), distance 50 gives 20, distances 50.5 and 200 give 12, and
            // 1500 gives 5. With maxiumRange 500, a distance of 500 still gives 5 and 501 gives 0.
            gun.SetDamage(20, 12, 5);
            Assert.Equal(new[] { 20, 12, 12, 5 }, new[] { 50f, 50.5f, 200f, 1500f }.Select(gun.GetDamage).ToArray());
            gun.maxiumRange = 500;
            Assert.Equal(new[] { 5, 0 }, new[] { 500f, 501f }.Select(gun.GetDamage).ToArray());
            gun.maxiumRange = 100;
            Assert.Equal(12, gun.GetDamage(150));
        }

        [Fact]
        public void ACrouchJumpBoostsOncePerAirtimeOnlyWhileRising()
        {
            Player player = new Player(0, 0, 0, 6f, 12f, 8f);
            player.vel.Y = 1f;
            // Crouching while rising lifts vel.Y from 1 to 1.2. A second crouch in the same
            // airtime leaves it there. After landing and leaving the ground again, a crouch while
            // falling (vel.Y -1) changes nothing.
            player.SetCrouching(true);
            Assert.Equal(1.2f, player.vel.Y, 5);
            player.SetCrouching(false);
            player.SetCrouching(true);
            Assert.Equal(1.2f, player.vel.Y, 5);

            player.SetCrouching(false);
            player.SetIsOnGround(true);
            player.SetIsOnGround(false);
            player.vel.Y = -1f;
            player.SetCrouching(true);
            Assert.Equal(-1f, player.vel.Y);
        }

        [Fact]
        public void PickUpsGiveGunsAndHealthUpToTheirCaps() => Wait.OnGameThread(() =>
        {
            using (Client client = new Client("collector"))
            {
                // Types 11 and 12 heal. Expected results: 90 → 100 and 120 → 120 with type 11; 130
                // → 150 and 100 → 150 with type 12. A type 11 pick-up leaves health over 100 as it
                // is.
                Item small = new Item(0, 0, 0, 6f, 6f) { type = 11 }, large = new Item(0, 0, 0, 6f, 6f) { type = 12 };
                Func<Item, int, int> pickUp = (item, health) =>
                {
                    client.Items[31] = item;
                    client.Me.health = health;
                    client.Invoke("PickedUpItem", 31);
                    return client.Me.health;
                };
                Assert.Equal(new[] { 100, 120, 150, 150 }, new[] { pickUp(small, 90), pickUp(small, 120), pickUp(large, 90 + 40), pickUp(large, 100) });

                // With slot 4 in hand, a type 3 pick-up adds slot 3 and leaves the gun state
                // ready, while a type 5 pick-up sets nextGunIndex to 5.
                client.Set("gunIndex", 4);
                pickUp(new Item(0, 0, 0, 6f, 6f) { type = 3 }, 100);
                Assert.True(client.Me.ownedGuns[3]);
                Assert.Equal(GunState.GUN_STATE_READY, client.Get<GunState>("gunState"));
                pickUp(new Item(0, 0, 0, 6f, 6f) { type = 5 }, 100);
                Assert.Equal(5, client.Get<int>("nextGunIndex"));
                client.Items[31] = null;
            }
        });

        [Fact]
        public void TheDeadSpawnAtASpawnPointElseAtARandomSpot() => Wait.OnGameThread(() =>
        {
            using (Client client = new Client("respawner"))
            {
                // With no spawn item, the dead player returns at Y 0 within 60 of the origin on X
                // and Z. With the type 13 item in slot 31, the player takes that item's position,
                // room and rotation.
                client.Set("playerIsDead", true);
                client.Invoke("ResurrectPlayer");
                Vector3 pos = client.Me.pos;
                Assert.True(pos.Y == 0 && Math.Abs(pos.X) <= 60 && Math.Abs(pos.Z) <= 60, "a random spot");

                Item spawn = new Item(50, -90, 70, 6f, 6f) { type = 13, currentCubeIndex = 6, currentRotation = Matrix.CreateRotationX(MathHelper.Pi / 2) };
                client.Items[31] = spawn;
                client.Set("playerIsDead", true);
                client.Invoke("ResurrectPlayer");
                Assert.Equal(new[] { 50f, -90f, 70f }, new[] { client.Me.pos.X, client.Me.pos.Y, client.Me.pos.Z });
                Assert.Equal(6, client.Me.currentCubeIndex);
                Assert.Equal(spawn.currentRotation, client.Me.currentRotation);
                client.Items[31] = null;
            }
        });

        [Fact]
        public void WalkingThroughAWallEntersTheLinkedRoomWithItsRotation() => Wait.OnGameThread(() =>
        {
            using (Client client = new Client("crosser"))
            {
                Player me = client.Me;
                me.currentCubeIndex = 1;
                me.currentRotation = Matrix.Identity;
                me.leftrightRot = 0;
                // At X -127 in room 1, a step of -2/96 on X crosses the wall into room 7 at X 127
                // with a half turn about Z. The opposite step leads back to room 1, X -127 and no
                // rotation.
                me.pos = new Vector3(-127, -100, 0);
                client.Invoke("AddToCameraPosition", new Vector3(-2f / 96, 0, 0));
                Assert.Equal(7, me.currentCubeIndex);
                Assert.Equal(127f, me.pos.X, 3);
                AssertClose(Matrix.CreateRotationZ(MathHelper.Pi), me.currentRotation);

                client.Invoke("AddToCameraPosition", new Vector3(2f / 96, 0, 0));
                Assert.Equal(1, me.currentCubeIndex);
                Assert.Equal(-127f, me.pos.X, 3);
                AssertClose(Matrix.Identity, me.currentRotation);
            }
        });

        /// <summary>
        /// Compares where the three unit axes land, within 1e-4, so rotations that differ only by
        /// rounding still match. A half turn built from Pi is one such case.
        /// </summary>
        static void AssertClose(Matrix expected, Matrix actual)
        {
            Vector3[] axes = { Vector3.Right, Vector3.Up, Vector3.Backward };
            foreach (Vector3 axis in axes)
                Assert.True(Vector3.Distance(Vector3.Transform(axis, expected), Vector3.Transform(axis, actual)) < 1e-4f, "rotation " + axis);
        }

        [Fact]
        public void TilesHoldUpAFallStopAWallAndLetALedgeBeClimbed() => Wait.OnGameThread(() =>
        {
            using (Client client = new Client("climber"))
            {
                Player me = client.Me;
                me.currentCubeIndex = 0;
                me.currentRotation = Matrix.Identity;
                // Dropped from Y -50 at X -40 in room 0, the player must come to rest on the floor
                // at Y -100.
                me.pos = new Vector3(-40, -50, 8);
                client.StepUntil(() => me.GetIsOnGround() && me.vel.Y == 0, "the landing");
                Assert.Equal(-100f, me.pos.Y, 3);

                int[,,] tiles = client.Cubes[0].tiles;
                // Two stacked tiles at [8, 1, 8] and [8, 2, 8] stop a player placed at X -4: after
                // one frame X is -6 and Y stays -100.
                tiles[8, 1, 8] = 1;
                tiles[8, 2, 8] = 1;
                me.pos = new Vector3(-4, -100, 8);
                client.Step();
                Assert.Equal(-6f, me.pos.X, 3);
                Assert.Equal(-100f, me.pos.Y, 3);

                // With only the lower tile left, the same frame lifts Y to about -84, onto the
                // ledge.
                tiles[8, 2, 8] = 0;
                me.pos = new Vector3(-4, -100, 8);
                client.Step();
                Assert.Equal(-84f, me.pos.Y, 1);
                tiles[8, 1, 8] = 0;
            }
        });

        [Fact]
        public void TileEditsAndAreaFillsAreSentToTheServer() => Wait.OnGameThread(() =>
        {
            using (Wire watcher = new Wire("watcher"))
            using (Client client = new Client("editor"))
            {
                int room = client.Me.currentCubeIndex;
                // Looking down at pitch -1.5, EditTile(0) removes the tile below the player. Bytes
                // 0, 2 and 4 of the message must be the room, 0 and 0. The server's tile at bytes
                // 1 and 3 must now be 0, and it is then put back with value 1.
                client.Me.updownRot = -1.5f;
                client.Step();
                client.Invoke("EditTile", 0);
                NetIncomingMessage removed = watcher.Expect(0x0b);
                byte[] floor = Enumerable.Range(0, 5).Select(i => removed.ReadByte()).ToArray();
                Assert.Equal(new byte[] { (byte)room, 0, 0 }, new[] { floor[0], floor[2], floor[4] });
                Assert.Equal(0, Server.Do(a => ChatServer.GLOBALS.cubes[(int)a[0]].tiles[(byte)a[1], 0, (byte)a[2]], room, floor[1], floor[3]));
                watcher.Send((byte)0x0a, floor[0], floor[1], (byte)0, floor[3], (byte)1);

                // The corners (1,2,3), (2,2,3) and (1,3,4) span X 1–2, Y 2–3 and Z 3–4.
                // CreateAreaBoxes(6, 2) must therefore send exactly those eight tiles of room 6
                // with value 2, and then empty the corner list.
                List<Vector3> corners = client.Get<List<Vector3>>("areaCubePositions");
                corners.AddRange(new[] { new Vector3(1, 2, 3), new Vector3(2, 2, 3), new Vector3(1, 3, 4) });
                client.Invoke("CreateAreaBoxes", 6, 2);
                HashSet<string> filled = new HashSet<string>();
                while (filled.Count < 8)
                {
                    NetIncomingMessage tile = watcher.Expect(0x0b);
                    byte[] fields = Enumerable.Range(0, 5).Select(i => tile.ReadByte()).ToArray();
                    // Tile messages for other rooms are skipped, and the set holds each tile once,
                    // so a repeated message doesn't count twice.
                    if (fields[0] == 6)
                        filled.Add(string.Join(",", fields));
                }
                Assert.Equal(new[] { "6,1,2,3,2", "6,1,2,4,2", "6,1,3,3,2", "6,1,3,4,2", "6,2,2,3,2", "6,2,2,4,2", "6,2,3,3,2", "6,2,3,4,2" },
                    filled.OrderBy(key => key));
                Assert.Empty(corners);
                // Each filled tile is cleared again on the server with value 0.
                foreach (string key in filled)
                {
                    byte[] at = key.Split(',').Select(byte.Parse).ToArray();
                    watcher.Send((byte)0x0a, at[0], at[1], at[2], at[3], (byte)0);
                }
            }
        });

        [Fact]
        public void ARocketExplodesWithAreaDamageAndPushesTheShooter() => Wait.OnGameThread(() =>
        {
            using (Wire target = new Wire("target"))
            using (Client client = new Client("rocketeer"))
            {
                client.Me.ownedGuns[6] = true;
                // Slot 6 is owned and equipped directly. With the target 60 ahead on -Z,
                // ShootAtPlayers fires a bullet, and once the bullet list is empty the explosion
                // message must name the shooter and slot 6.
                client.Invoke("EquipWeapon", 6);
                client.StepUntil(() => client.Get<GunState>("gunState") == GunState.GUN_STATE_READY && client.Get<int>("gunIndex") == 6, "the switch");
                Vector3 me = client.Me.pos;
                target.Move(me + new Vector3(0, 0, -60), (byte)client.Me.currentCubeIndex, 1);
                client.StepUntil(() => client.Players[target.Index].pos.Z == me.Z - 60, "the target in place");

                client.Invoke("ShootAtPlayers");
                client.StepUntil(() => client.Get<List<Bullet>>("bullets").Count == 0, "the rocket's flight");
                NetIncomingMessage explosion = target.Expect(0x11);
                Assert.Equal(new byte[] { client.Index, 6 }, new[] { explosion.ReadByte(), explosion.ReadByte() });
                NetIncomingMessage damage;
                // Damage messages for other players are read past until one names the target. Its
                // damage must lie in 1–150, and the blast must push the shooter along +Z, away
                // from the target.
                do
                {
                    damage = target.Expect(0x06);
                    damage.ReadByte();
                    damage.ReadBoolean();
                    damage.ReadBoolean();
                } while (damage.ReadByte() != target.Index);
                Assert.InRange(damage.ReadByte(), 1, 150);
                Assert.True(client.Me.rocketJumpVel.Z > 0, "the blast pushes the shooter back");
            }
        });
    }
}
