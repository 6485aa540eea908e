/*
 * Drives a running chat server from outside, the way a game client would, and checks what it sends
 * back, what it shows in its window and what it writes to its level file. The Wire objects act as
 * clients, sending byte-coded messages and waiting for replies. Server.Do runs a lambda against
 * the server's own state and returns its value, passing any extra arguments in as the array a.
 * Server.Call runs a named server method. The server and its level persist from test to test, so
 * each test puts back the tiles and item slots it changed.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Lidgren.Network;
using Microsoft.Xna.Framework;
using Xunit;
using ServerCube = ChatServer.Cube;
using ServerGlobals = ChatServer.GLOBALS;

namespace Tests
{
    /// <summary>The server's jobs, reached over the network with the client's wire messages.</summary>
    public class ServerTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so Server.Run is called before each one.
        /// </summary>
        public ServerTests()
        {
            Server.Run();
        }

        /// <summary>
        /// Finds a tile in a saved level, which stores four-byte ints ordered room, x, y, z with 16
        /// per axis. For room 2 at (3,4,5): ((2*16+3)*16+4)*16+5 = 9029 tiles in, so the offset is
        /// 9029*4 = 36116.
        /// </summary>
        static int TileAt(byte[] level, int room, int x, int y, int z) =>
            BitConverter.ToInt32(level, (((room * 16 + x) * 16 + y) * 16 + z) * 4);

        /// <summary>
        /// Sends a 0x06 damage message from the shooter's own index to the victim. The two flags
        /// are the values the server tests below expect to see relayed unchanged.
        /// </summary>
        static void Damage(Wire shooter, byte victim, byte damage) =>
            shooter.Send((byte)0x06, shooter.Index, false, true, victim, damage);

        [Fact]
        public void StartOpensTheWindowAndWritesTheDefaultLevel()
        {
            // Each lambda runs through Server.Do, and its result comes back to the test for
            // checking.
            Assert.True(Server.Do(a => InServer.Form.Visible));
            Assert.Equal(new[] { "Start", "Settings" }, Server.Do(a => InServer.Form.Controls.OfType<Button>().Select(b => b.Text).ToArray()));
            Assert.True(Server.Do(a => InServer.Form.Controls.Contains(InServer.Form.richTextBox1) && InServer.Form.Controls.Contains(InServer.Form.listBox1)));

            byte[] level = Server.LevelAtFirstStart;
            // 8 rooms of 16^3 four-byte tiles make 131072 bytes, and 32 more follow. With no items
            // stored, the item section is just its per-slot flag bytes, read the same way as in
            // the item save test.
            Assert.Equal(8 * 16 * 16 * 16 * 4 + 32, level.Length);
            // A fresh cube's tiles are the default pattern that every one of the 8 rooms must
            // match.
            int[,,] tiles = new ServerCube().tiles;
            for (int room = 0; room < 8; room++)
                for (int x = 0; x < 16; x++)
                    for (int y = 0; y < 16; y++)
                        for (int z = 0; z < 16; z++)
                            Assert.Equal(tiles[x, y, z], TileAt(level, room, x, y, z));
        }

        [Fact]
        public void StartListensListsConnectionsAndDropsLeavers()
        {
            using (Wire stays = new Wire("stays"))
            {
                // This client is not in a using block because the test disposes it partway
                // through, to trigger the leave.
                Wire leaves = new Wire("leaves");
                string listed = NetUtility.ToHexString(leaves.Id) + " from 127.0.0.1:";
                Wait.Until(() => Server.Connections.Any(line => line.StartsWith(listed) && line.EndsWith("[Connected]")), "the connection in the list");

                leaves.Dispose();
                // A 0x02 message tells the remaining player which index has left.
                Assert.Equal(leaves.Index, stays.Expect(0x02).ReadByte());
                Wait.Until(() => !Server.Connections.Any(line => line.StartsWith(listed)), "the connection leaving the list");
                Assert.True(Server.Do(a => InServer.Players[(byte)a[0]] == null, leaves.Index));
            }
        }

        [Fact]
        public void JoinSendsTheIndexPlayersRoomsAndItemsAndTellsTheOthers()
        {
            using (Wire first = new Wire("first"))
            {
                first.AddItem(30, 11, new Vector3(1, 2, 3), 4);
                // The adder gets its own 0x0d back, so it is consumed here to keep it out of the
                // later Expect calls.
                first.Expect(0x0d);
                using (Wire second = new Wire())
                {
                    // This client is built without a name, so it sends the 0x00 join itself and
                    // can see the replies that answer it.
                    second.Send((byte)0x00, "second");
                    byte index = second.Expect(0x00).ReadByte();
                    Assert.NotEqual(first.Index, index);

                    NetIncomingMessage name = second.Expect(0x01);
                    Assert.Equal(first.Index, name.ReadByte());
                    Assert.Equal("first", name.ReadString());
                    for (int room = 0; room < 8; room++)
                    {
                        NetIncomingMessage cube = second.Expect(0x0c);
                        Assert.Equal(room, cube.ReadByte());
                        // Each room message is two bytes followed by one byte per tile, 2 + 4096
                        // in all.
                        Assert.Equal(2 + 16 * 16 * 16, cube.LengthBytes);
                    }
                    NetIncomingMessage item = second.Expect(0x0d);
                    Assert.Equal(30, item.ReadByte());
                    Assert.Equal(11, item.ReadByte());

                    NetIncomingMessage told = first.Expect(0x01);
                    Assert.Equal(index, told.ReadByte());
                    Assert.Equal("second", told.ReadString());
                    Assert.Contains("Player connected: second", Server.Log);
                }
                // With these 31 clients and the first, 32 are connected, and the test expects the
                // next one to be refused with "Server full".
                Wire[] others = Enumerable.Range(0, 31).Select(i => new Wire("other" + i)).ToArray();
                using (Wire extra = new Wire())
                    Assert.Equal("Server full", extra.Reason);
                foreach (Wire other in others)
                    other.Dispose();
                // Clears item slot 30 so the item does not carry over into other tests.
                first.RemoveItem(30);
            }
        }

        [Fact]
        public void MovementIsRelayedAndNearItemsArePickedUpAndComeBack()
        {
            using (Wire walker = new Wire("walker"))
            using (Wire other = new Wire("other"))
            {
                // The item sits 15 units from where the walker is about to move, inside the
                // pick-up range checked in ServerRuleTests.
                walker.AddItem(29, 11, new Vector3(40, -100, 40), 0);
                other.Expect(0x0d);

                // The Move arguments are position, room, an int that is relayed first, and a last
                // byte that the damage tests use as the player's health.
                walker.Move(new Vector3(25, -100, 40), 0, 10, 77);
                NetIncomingMessage moved = other.Expect(0x05);
                Assert.Equal(10, moved.ReadInt32());
                Assert.Equal(walker.Index, moved.ReadByte());
                Assert.Equal(new[] { 25f, -100f, 40f }, new[] { moved.ReadFloat(), moved.ReadFloat(), moved.ReadFloat() });
                Assert.Equal(0, moved.ReadByte());
                // Move supplies these six floats itself, and the relay passes them on as given.
                Assert.Equal(new[] { 0f, 0f, 0f, 1f, 0f, 0f }, Enumerable.Range(0, 6).Select(i => moved.ReadFloat()).ToArray());
                Assert.Equal(77, moved.ReadByte());
                // Movement goes only to the other players, never back to the mover.
                Assert.False(walker.Gets(0x05));

                NetIncomingMessage picked = other.Expect(0x0e);
                // A 0x0e item message holds the slot and an action. Action 0, a pick-up, also
                // names the player who took the item.
                Assert.Equal(new byte[] { 29, 0, walker.Index }, new[] { picked.ReadByte(), picked.ReadByte(), picked.ReadByte() });

                // Setting the item's reappear countdown to 30 lets the action-1 message, meaning
                // the item is back, arrive while the test waits.
                Server.Do(a => InServer.Items[29].wait_frames_reappear = 30);
                NetIncomingMessage back = other.Expect(0x0e);
                Assert.Equal(new byte[] { 29, 1 }, new[] { back.ReadByte(), back.ReadByte() });
                walker.RemoveItem(29);
            }
        }

        [Fact]
        public void DamageIsRelayedAndAKillCountsAFrag()
        {
            using (Wire killer = new Wire("killer"))
            using (Wire victim = new Wire("victim"))
            {
                // Sets the victim's health to 30, and the killer consumes the relayed movement so
                // it does not linger.
                victim.Move(Vector3.Zero, 0, 1, 30);
                killer.Expect(0x05);

                Damage(killer, victim.Index, 20);
                NetIncomingMessage hurt = victim.Expect(0x06);
                Assert.Equal(killer.Index, hurt.ReadByte());
                Assert.False(hurt.ReadBoolean());
                Assert.True(hurt.ReadBoolean());
                Assert.Equal(new byte[] { victim.Index, 20 }, new[] { hurt.ReadByte(), hurt.ReadByte() });
                // A 20-point hit on 30 health brings no frag message.
                Assert.False(killer.Gets(0x07));

                // This 30-point hit matches the victim's 30 health, so a kill is counted. The
                // killer index, new frag count and victim index are then sent to both players.
                Damage(killer, victim.Index, 30);
                foreach (Wire each in new[] { killer, victim })
                {
                    NetIncomingMessage frags = each.Expect(0x07);
                    Assert.Equal(killer.Index, frags.ReadByte());
                    Assert.Equal(1, frags.ReadInt32());
                    Assert.Equal(victim.Index, frags.ReadByte());
                }
            }
        }

        [Fact]
        public void FragsAreStoredAndRelayed()
        {
            using (Wire scorer = new Wire("scorer"))
            using (Wire other = new Wire("other"))
            {
                // The sender's index, a frag count of 5 and a byte of 42 are relayed as sent.
                scorer.Send((byte)0x07, scorer.Index, 5, (byte)42);
                NetIncomingMessage relayed = other.Expect(0x07);
                Assert.Equal(scorer.Index, relayed.ReadByte());
                Assert.Equal(5, relayed.ReadInt32());
                Assert.Equal(42, relayed.ReadByte());

                using (Wire newcomer = new Wire("newcomer"))
                {
                    // A player who joins later is sent the stored count of 5 for the scorer.
                    NetIncomingMessage stored = newcomer.Expect(0x07);
                    Assert.Equal(scorer.Index, stored.ReadByte());
                    Assert.Equal(5, stored.ReadInt32());
                }
            }
        }

        [Fact]
        public void TileEditsAreStoredBroadcastAndSaved()
        {
            using (Wire editor = new Wire("editor"))
            {
                // A 0x0a edit is room, x, y, z, value. It comes back as 0x0b to the editor too,
                // and is written into the server's cube.
                editor.Send((byte)0x0a, (byte)2, (byte)3, (byte)4, (byte)5, (byte)2);
                NetIncomingMessage edit = editor.Expect(0x0b);
                Assert.Equal(new byte[] { 2, 3, 4, 5, 2 }, Enumerable.Range(0, 5).Select(i => edit.ReadByte()).ToArray());
                Assert.Equal(2, Server.Do(a => ServerGlobals.cubes[2].tiles[3, 4, 5]));

                Server.Call("SaveLevel");
                Assert.Equal(2, TileAt(File.ReadAllBytes(Server.LevelFile), 2, 3, 4, 5));
                // Resets the tile to 0 so the shared level is as it was.
                editor.Send((byte)0x0a, (byte)2, (byte)3, (byte)4, (byte)5, (byte)0);
                editor.Expect(0x0b);
            }
        }

        [Fact]
        public void ItemsAreStoredBroadcastChangedRemovedAndSaved()
        {
            using (Wire editor = new Wire("editor"))
            using (Wire other = new Wire("other"))
            {
                editor.AddItem(28, 1, new Vector3(-50, -110, 60), 6);
                NetIncomingMessage added = other.Expect(0x0d);
                Assert.Equal(new byte[] { 28, 1 }, new[] { added.ReadByte(), added.ReadByte() });
                Assert.Equal(-50f, added.ReadFloat());

                // Action 2 on slot 28 changes the item's type to 5. The server then updates its
                // own copy, which is why the test waits for the change.
                editor.Send((byte)0x0e, (byte)28, (byte)2, (byte)5);
                NetIncomingMessage changed = other.Expect(0x0e);
                Assert.Equal(new byte[] { 28, 2, 5 }, new[] { changed.ReadByte(), changed.ReadByte(), changed.ReadByte() });
                Wait.Until(() => Server.Do(a => InServer.Items[28].type) == 5, "the type change");

                Server.Call("SaveLevel");
                using (BinaryReader saved = new BinaryReader(File.OpenRead(Server.LevelFile)))
                {
                    // Jumps past the tiles to the item section. Each slot there has a flag byte,
                    // and an item that is present is followed by 2 + 12 + 1 + 16 = 31 more bytes.
                    // The loop skips over slots 0 to 27 this way.
                    saved.BaseStream.Position = 8 * 16 * 16 * 16 * 4;
                    for (int i = 0; i < 28; i++)
                        if (saved.ReadBoolean())
                            saved.BaseStream.Position += 2 + 3 * 4 + 1 + 4 * 4;
                    Assert.True(saved.ReadBoolean());
                    // After its flag byte, the slot holds its index, its now-changed type and then
                    // the first position float.
                    Assert.Equal(new byte[] { 28, 5 }, saved.ReadBytes(2));
                    Assert.Equal(-50f, saved.ReadSingle());
                }

                editor.RemoveItem(28);
                NetIncomingMessage removed = other.Expect(0x0e);
                // Action 3 removes the item, and the server then clears slot 28.
                Assert.Equal(new byte[] { 28, 3 }, new[] { removed.ReadByte(), removed.ReadByte() });
                Wait.Until(() => Server.Do(a => InServer.Items[28] == null), "the removal");
            }
        }

        [Fact]
        public void GunChangesAreRelayedAndRememberedForNewcomers()
        {
            using (Wire changer = new Wire("changer"))
            using (Wire other = new Wire("other"))
            {
                changer.Send((byte)0x0f, changer.Index, (byte)4);
                NetIncomingMessage relayed = other.Expect(0x0f);
                Assert.Equal(new byte[] { changer.Index, 4 }, new[] { relayed.ReadByte(), relayed.ReadByte() });
                // A gun change goes only to the others, and it is kept to send to players who join
                // later.
                Assert.False(changer.Gets(0x0f));

                using (Wire newcomer = new Wire("newcomer"))
                {
                    NetIncomingMessage remembered = newcomer.Expect(0x0f);
                    Assert.Equal(new byte[] { changer.Index, 4 }, new[] { remembered.ReadByte(), remembered.ReadByte() });
                }
            }
        }

        [Fact]
        public void ShotTrailsAndExplosionsAreRelayedToTheOthers()
        {
            using (Wire shooter = new Wire("shooter"))
            using (Wire other = new Wire("other"))
            {
                // A trail is index, a byte, then seven floats relayed in order.
                shooter.Send((byte)0x10, shooter.Index, (byte)2, 1f, 2f, 3f, 0f, 0f, -1f, 300f);
                NetIncomingMessage trail = other.Expect(0x10);
                Assert.Equal(new byte[] { shooter.Index, 2 }, new[] { trail.ReadByte(), trail.ReadByte() });
                Assert.Equal(new[] { 1f, 2f, 3f, 0f, 0f, -1f, 300f }, Enumerable.Range(0, 7).Select(i => trail.ReadFloat()).ToArray());

                // An explosion is index, a byte, three position floats, a byte, then four floats.
                shooter.Send((byte)0x11, shooter.Index, (byte)6, 4f, 5f, 6f, (byte)3, 0f, 0f, 0f, 1f);
                NetIncomingMessage explosion = other.Expect(0x11);
                Assert.Equal(new byte[] { shooter.Index, 6 }, new[] { explosion.ReadByte(), explosion.ReadByte() });
                Assert.Equal(new[] { 4f, 5f, 6f }, new[] { explosion.ReadFloat(), explosion.ReadFloat(), explosion.ReadFloat() });
                Assert.Equal(3, explosion.ReadByte());
                Assert.Equal(new[] { 0f, 0f, 0f, 1f }, Enumerable.Range(0, 4).Select(i => explosion.ReadFloat()).ToArray());

                Assert.False(shooter.Gets(0x10) || shooter.Gets(0x11));
            }
        }

        [Fact]
        public void ChatIsLoggedAndRelayedToTheOthers()
        {
            using (Wire talker = new Wire("talker"))
            using (Wire other = new Wire("other"))
            {
                talker.Send((byte)0x04, "hello all");
                // Chat reaches the others prefixed with the sender's hex id and " said: ". The
                // server's log records it as "Broadcasting".
                Assert.Equal(NetUtility.ToHexString(talker.Id) + " said: hello all", other.Expect(0x04).ReadString());
                Assert.Contains("Broadcasting 'hello all'", Server.Log);
                Assert.False(talker.Gets(0x04));
            }
        }

        [Fact]
        public void SettingsButtonShowsAndHidesTheSettings()
        {
            // Clicking Settings once opens the settings form, and clicking it again hides it.
            Server.Click("Settings");
            Assert.True(Server.Do(a => Settings() != null && Settings().Visible));
            Assert.Contains("Port: 14242", Server.Do(a => Settings().Controls[0].Text));
            Server.Click("Settings");
            Assert.False(Server.Do(a => Settings().Visible));
        }

        /// <summary>
        /// Returns the newest open form titled "Chat server settings", or null when there is none.
        /// </summary>
        static Form Settings() => Application.OpenForms.Cast<Form>().LastOrDefault(form => form.Text == "Chat server settings");

        [Fact]
        public void ClosingSavesTheLevelAndDisconnectsTheClients()
        {
            using (Wire player = new Wire("player"))
            {
                // Sets a tile to 1 so the test can check that closing the server saves it.
                player.Send((byte)0x0a, (byte)7, (byte)8, (byte)9, (byte)10, (byte)1);
                player.Expect(0x0b);

                // The lambda returns true only because Server.Do needs a value back.
                Server.Do(a => { InServer.Form.Close(); return true; });
                Wait.Until(() => !Server.Running, "the server to end");
                Assert.Equal(1, TileAt(File.ReadAllBytes(Server.LevelFile), 7, 8, 9, 10));
                // Calls Gets on each try so the client reads what it receives, until its status
                // shows it was disconnected for the reason "Requested by user".
                Wait.Until(() => { player.Gets(0xff, 10); return player.Status == NetConnectionStatus.Disconnected; }, "the disconnection");
                Assert.Equal("Requested by user", player.Reason);
            }
            // Restarts the server, and the tile reads back as 1 from the saved level. The new
            // client then sets it back to 0.
            Server.Run();
            Assert.Equal(1, Server.Do(a => ServerGlobals.cubes[7].tiles[8, 9, 10]));
            using (Wire player = new Wire("player"))
                player.Send((byte)0x0a, (byte)7, (byte)8, (byte)9, (byte)10, (byte)0);
        }
    }

    /// <summary>The rules that the server's jobs rest on.</summary>
    public class ServerRuleTests
    {
        public ServerRuleTests()
        {
            Server.Run();
        }

        [Fact]
        public void APlayerKeepsItsIndexAndALeaversIndexIsTakenAgain()
        {
            using (Wire first = new Wire("first"))
            {
                first.Send((byte)0x00, "first");
                // The index in the reply to a second 0x00 join matches the one the client already
                // holds.
                Assert.Equal(first.Index, first.Expect(0x00).ReadByte());

                Wire leaver = new Wire("leaver");
                byte freed = leaver.Index;
                leaver.Dispose();
                // Waits for the server to register the leave before the next client connects, so
                // that client receives the freed index.
                first.Expect(0x02);
                using (Wire next = new Wire("next"))
                    Assert.Equal(freed, next.Index);
            }
        }

        [Fact]
        public void OnlyItemsWithin20InThePlayersRoomArePickedUpAndNeverSpawnPoints()
        {
            using (Wire walker = new Wire("walker"))
            {
                // Empties slots 20 to 22 first so that the AddItem calls below start from blank
                // slots.
                Server.Do(a => { InServer.Items[20] = InServer.Items[21] = InServer.Items[22] = null; return true; });
                // Item 20 has type 13, and the test expects it never to be picked up. Item 21 is
                // in room 1 while the walker is in room 0. Item 22 is 21 units away in the
                // walker's room.
                walker.AddItem(20, 13, new Vector3(0, -100, 0), 0);
                walker.AddItem(21, 12, new Vector3(0, -100, 0), 1);
                walker.AddItem(22, 12, new Vector3(21, -100, 0), 0);
                for (int i = 0; i < 3; i++)
                    walker.Expect(0x0d);

                walker.Move(new Vector3(0, -100, 0), 0, 5);
                // Standing at the origin, the walker is 21 units from item 22, so nothing is
                // picked up within the wait.
                Assert.False(walker.Gets(0x0e, 800));

                // At x = 2 the walker is 19 units from item 22, which is inside 20, so only that
                // item is taken.
                walker.Move(new Vector3(2, -100, 0), 0, 6);
                NetIncomingMessage picked = walker.Expect(0x0e);
                Assert.Equal(new byte[] { 22, 0 }, new[] { picked.ReadByte(), picked.ReadByte() });
                foreach (byte index in new byte[] { 20, 21, 22 })
                    walker.RemoveItem(index);
            }
        }

        [Fact]
        public void AKillNeedsTheVictimsHealthCountsOncePer180FramesAndNotForOneself()
        {
            using (Wire killer = new Wire("killer"))
            using (Wire victim = new Wire("victim"))
            {
                // Sets the victim's health to 50.
                victim.Move(Vector3.Zero, 0, 1, 50);
                killer.Expect(0x05);
                // A 49-point hit is below the victim's 50 health, so no frag message follows.
                killer.Send((byte)0x06, killer.Index, false, true, victim.Index, (byte)49);
                Assert.False(killer.Gets(0x07));

                killer.Send((byte)0x06, killer.Index, false, true, victim.Index, (byte)50);
                Assert.Equal(1, ReadFrags(killer.Expect(0x07)));
                // A second 50-point hit soon after the kill does not count again.
                killer.Send((byte)0x06, killer.Index, false, true, victim.Index, (byte)50);
                Assert.False(killer.Gets(0x07));

                // Moving the victim's last kill time back by 181 frames takes it out of the
                // 180-frame window. The victim's index reaches the lambda as a[0].
                Server.Do(a => InServer.Players[(byte)a[0]].lastTimeKilled -= 181, victim.Index);
                victim.Send((byte)0x06, victim.Index, false, true, victim.Index, (byte)50);
                // Hurting oneself still sends a frag message, with the victim's own index and 0
                // frags. The killer keeps its count of 1.
                NetIncomingMessage suicide = killer.Expect(0x07);
                Assert.Equal(victim.Index, suicide.ReadByte());
                Assert.Equal(0, suicide.ReadInt32());
                Assert.Equal(1, Server.Do(a => InServer.Players[(byte)a[0]].frags, killer.Index));
            }
        }

        /// <summary>
        /// Skips the player index byte and returns the frag count that follows it.
        /// </summary>
        static int ReadFrags(NetIncomingMessage frags)
        {
            frags.ReadByte();
            return frags.ReadInt32();
        }

        [Fact]
        public void TheLevelFileIsReadBackAsWritten()
        {
            // Changes a tile and an item slot, saves, clears both, then loads again. Both values
            // have to come back from the file.
            Server.Do(a =>
            {
                ServerGlobals.cubes[5].tiles[1, 2, 3] = 2;
                InServer.Items[27] = new ChatServer.Item { index = 27, type = 12, posX = 7, currentCubeIndex = 5, qrotW = 1 };
                return true;
            });
            Server.Call("SaveLevel");
            Server.Do(a => { ServerGlobals.cubes[5].tiles[1, 2, 3] = 0; InServer.Items[27] = null; return true; });

            Server.Call("LoadLevel");
            Assert.Equal(2, Server.Do(a => ServerGlobals.cubes[5].tiles[1, 2, 3]));
            Assert.Equal(new object[] { (byte)12, 7f, (byte)5, 1f }, Server.Do(a => new object[] { InServer.Items[27].type, InServer.Items[27].posX, InServer.Items[27].currentCubeIndex, InServer.Items[27].qrotW }));

            // Puts back the blank tile and empty slot and saves again, so the changes here do not
            // stay in the level file.
            Server.Do(a => { ServerGlobals.cubes[5].tiles[1, 2, 3] = 0; InServer.Items[27] = null; return true; });
            Server.Call("SaveLevel");
        }
    }
}
