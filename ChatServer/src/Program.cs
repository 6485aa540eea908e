/*
 * Runs a Windows Forms host for a Lidgren game server that keeps authoritative copies of the voxel
 * cubes, items and player slots and relays client messages to the other connections. Main
 * allocates the shared static arrays, loads the level file into them and hooks Application_Idle,
 * which alternates a fixed 16 ms tick (Update) with draining all incoming network messages. Data
 * messages are dispatched by a leading MsgID byte; most handlers update the static state and then
 * rebroadcast a message with the same field order. A joining client is sent the full world in a
 * fixed sequence. Shutdown writes the level back to disk through SaveLevel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;
using Lidgren.Network;
using SamplesCommon;


using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using System.Threading;
using System.Timers;
using System.IO;

using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;

namespace ChatServer
{
	static class Program
	{
		static private Form1 s_form;
		/// <summary>
		/// Created in Main but not listening until StartServer is called.
		/// </summary>
		static private NetServer s_server;
		static private NetPeerSettingsWindow s_settingsWindow;

		/// <summary>
		/// Slot array where a player's array index is also the index byte sent on the wire; null
		/// means the slot is free.
		/// </summary>
		static private Player[] s_players;
		/// <summary>
		/// Items are stored at the slot given by their own index field, so an item's index and its
		/// array position agree.
		/// </summary>
		static private Item[] s_items;

		/// <summary>
		/// Per-player ring of NUMBER_OF_STATES snapshots, addressed by a received state number
		/// modulo NUMBER_OF_STATES.
		/// </summary>
		static private GameState[,] s_gameStates;
		static private GameState s_masterState;

		/// <summary>
		/// Sizes the player arrays and the server's connection limit alike.
		/// </summary>
		static int MAX_PLAYERS = GLOBALS.MAX_PLAYERS;

		/// <summary>
		/// Milliseconds of uptime already consumed by simulation ticks; always advanced in 16 ms
		/// steps so it trails the stopwatch by less than one tick after Update.
		/// </summary>
		static public long lastUpTime = 0;

		/// <summary>
		/// Counts 16 ms ticks; item respawn and the kill cooldown are measured in these frames.
		/// </summary>
		public static int frameCount = 0;
		public static Stopwatch upTime;

		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		[STAThread]
		static void Main()
		{
			upTime = new Stopwatch();
			upTime.Start();
			
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			s_form = new Form1();
			
			// Every slot starts empty so PlayerConnected can find a free one.
			s_players = new Player[MAX_PLAYERS];
			for( int i = 0; i < MAX_PLAYERS; ++i )
				s_players[ i ] = null;
				
			s_items = new Item[GLOBALS.MAX_ITEMS];
			for( int i = 0; i < GLOBALS.MAX_ITEMS; ++i )
				s_items[i] = null;
				
				
			// Cube objects must exist before LoadLevel, which writes straight into their tile
			// arrays.
			for( int i = 0; i < GLOBALS.MAX_CUBES; ++i )
				GLOBALS.cubes[ i ] = new Cube();
				
			// Runs after s_items is allocated because LoadLevel fills it; with no level file this
			// writes a new one from the blank cubes instead.
			LoadLevel();
			
			
			
			s_gameStates = new GameState[ MAX_PLAYERS , GLOBALS.NUMBER_OF_STATES ];
			s_masterState = new GameState();
			
			// Clients must use the same application identifier string or Lidgren rejects the
			// connection.
			NetPeerConfiguration config = new NetPeerConfiguration("chat");
			config.MaximumConnections = MAX_PLAYERS;
			config.Port = 14242;

			s_server = new NetServer(config);
			
			// Hooked before Application.Run so networking and ticks run whenever the message loop
			// goes idle.
			Application.Idle += Application_Idle;
				
			Application.Run(  s_form );
		}
		
		/// <summary>
		/// Binary layout: all cube tiles cube by cube in x, y, z order, then for every item slot a
		/// bool followed, when true, by ten fields; LoadLevel reads in exactly this order, so both
		/// methods must change together.
		/// </summary>
		static public void SaveLevel()
		{
			string filePath= "level_0.hca";
			
			FileStream stream = File.OpenWrite(filePath);
			BinaryWriter output = new BinaryWriter(stream);
			
			
	
			for(int i = 0 ; i < GLOBALS.MAX_CUBES; ++i )
			{
				// LoadLevel reads each tile back with ReadInt32, so the width written here must
				// match that.
				for (int x = 0; x < Cube.numTiles; x++)
		            for (int y = 0; y < Cube.numTiles; y++)
					   for (int z = 0; z < Cube.numTiles; z++)
						   output.Write( GLOBALS.cubes[i].tiles[x, y, z] );
			}
			
			// Empty slots still write a false flag so the slot count in the file stays fixed at
			// MAX_ITEMS.
			for( byte i = 0; i < GLOBALS.MAX_ITEMS; ++i )
			{
				bool enabled = false;
				if( s_items[ i ] != null )
					enabled = true;
				
				output.Write ( enabled );
				
				if( enabled )
				{
					Item item = s_items[ i ];
					
					// index, type and currentCubeIndex are read back with ReadByte and the
					// rotation and position with ReadSingle, so the written widths must match
					// those reads.
					output.Write( item.index );
					output.Write( item.type );
					output.Write( item.posX );
					output.Write( item.posY );
					output.Write( item.posZ );
					output.Write( item.currentCubeIndex );
					output.Write( item.qrotX );
					output.Write( item.qrotY );
					output.Write( item.qrotZ );
					output.Write( item.qrotW );
				}
			}
			
			
			output.Close();
		} 
		
		/// <summary>
		/// Fills GLOBALS.cubes and s_items from the level file; any read failure is printed and
		/// leaves whatever was loaded up to that point in place.
		/// </summary>
		static public void LoadLevel()
		{
			string filePath= "level_0.hca";
			
			// First run: create the file from the current blank state so later saves and loads
			// have a file to work with.
			if( !File.Exists( filePath ) )
			{
				SaveLevel();
				return;
			}
			FileStream stream = File.OpenRead( filePath );
			 
			try
			{
				using (BinaryReader input = new BinaryReader(stream) )
				{
					for(int i = 0 ; i < GLOBALS.MAX_CUBES; ++i )
					{
				
					for (int x = 0; x < Cube.numTiles; x++)
		            for (int y = 0; y < Cube.numTiles; y++)
					   for (int z = 0; z < Cube.numTiles; z++)
						   GLOBALS.cubes[i].tiles[x, y, z] = input.ReadInt32();
					}
					
					// Reads one enabled flag per slot; only enabled slots carry the ten item
					// fields that follow.
					for( int i = 0; i < GLOBALS.MAX_ITEMS; ++i )
					{
						bool enabled = input.ReadBoolean();
						
						if( enabled )
						{
							Item item = new Item();
							item.index = input.ReadByte();
							item.type = input.ReadByte();
							item.posX = input.ReadSingle();
							item.posY = input.ReadSingle();
							item.posZ = input.ReadSingle();
							item.currentCubeIndex = input.ReadByte();
							item.qrotX = input.ReadSingle();
							item.qrotY = input.ReadSingle();
							item.qrotZ = input.ReadSingle();
							item.qrotW = input.ReadSingle();
							
							// Loaded items are placed by their stored index, not by the loop
							// counter; an out-of-range index is read but discarded.
							if( item.index >= 0 && item.index < GLOBALS.MAX_ITEMS )
								s_items[ item.index ] = item;
						}
					}
					
					input.Close();
				} 
			}
			catch (Exception e)
			{
				// A truncated or corrupt file lands here, e.g. EndOfStreamException when the cube
				// count or tile size grew since the file was saved.
				Console.WriteLine(e);
			}
		}
		
		static public void Run(Form mainForm)
		{
			Application.Run(mainForm);
		}

		/// <summary>
		/// Appends server log text to the form's rich text box.
		/// </summary>
		static private void Output(string text)
		{
			NativeMethods.AppendText(s_form.richTextBox1, text);
		}
		
		/// <summary>
		/// Returns the slot for this connection id: an existing slot if the same id is already
		/// registered, otherwise the first free slot, which gets a new Player at the origin.
		/// </summary>
		static private byte PlayerConnected( string player_name, long unique_connection )
		{
			int index = -1;
			for( int i = 0; i < MAX_PLAYERS; ++i )
			{
				// Remembers only the first free slot while the scan keeps looking for an existing
				// match.
				if( index == -1 && s_players[ i ] == null )
					index = i;
				
				// A returning connection id reuses its slot instead of taking a second one.
				if( s_players[ i ] != null && s_players[ i ].unique_connection == unique_connection )
					return (byte)i;
			}
			
			//create new
			if( index != -1 )
			{
				Player p = new Player();
				p.index = (byte)index;
				p.unique_connection = unique_connection;
				p.name = player_name;
				
				p.posX = 0;
				p.posY = 0;
				p.posZ = 0;
				
				s_players[ index ] = p;
			}
			
			// With every slot full index stays -1, and the cast gives 255, which is then sent to
			// the client as its index.
			return (byte)index;
		}
		
		/// <summary>
		/// Tells every remaining connection that this slot left, but only when the slot was
		/// occupied; the slot is cleared either way.
		/// </summary>
		static private void DropPlayer( byte index )
		{
			if( s_players[ index ] != null )
			{
				List<NetConnection> all = s_server.Connections;
				if( all.Count > 0 )
				{
					NetOutgoingMessage om = s_server.CreateMessage();
					om.Write((byte)( MsgID.PLAYER_DISCONNECTED ));
					om.Write( index );
					s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
				}
			}
			s_players[ index ] =null;
		}
		
		/// <summary>
		/// Starts a GAME_STATE message by writing the message id and the current frameCount into
		/// op.
		/// </summary>
		static private void CreateMessage( NetOutgoingMessage op, GameState masterState, GameState previousState )
		{
			op.Write( (byte) ( MsgID.GAME_STATE ) );
			
			op.Write( frameCount );
			
			for( int i = 0; i < GameState.size; ++i )
			{
				int state1 = masterState.data[ i ];
				int state2 = previousState.data[ i ];
			}
		}
		
		/// <summary>
		/// Fixed-step loop: runs as many 16 ms ticks as the stopwatch allows. Example: lastUpTime 0
		/// and 50 ms elapsed runs ticks at 16, 32 and 48, leaving lastUpTime 48 and frameCount
		/// three higher.
		/// </summary>
		static private void Update()
		{
			while( upTime.ElapsedMilliseconds - lastUpTime > 16 )
			{
				// Advancing by the step rather than setting to the elapsed time keeps leftover
				// milliseconds for the next call, so ticks do not drift.
				lastUpTime = lastUpTime + 16;
				
				++frameCount;
				
				UpdateItems();
				
				if( s_masterState != null )
				{	
					s_masterState.frameNum = frameCount;
					for( int i = 0; i < MAX_PLAYERS; ++i )
					{
						if( s_players[i] != null && s_players[i].IsOnline() )
						{
							GameState g = s_gameStates[ i, s_players[i].lastStateRecieved % GLOBALS.NUMBER_OF_STATES ];
						}
					}
				}
			}
			
		}
		
		/// <summary>
		/// Re-enables picked-up items whose wait has passed and tells every client with an ENABLE
		/// command.
		/// </summary>
		static private void UpdateItems()
		{
			for( int i = 0; i < GLOBALS.MAX_ITEMS; ++i )
			{
				if( s_items[ i ] != null && !s_items[ i ].enabled )
				{
					// Strictly greater: an item picked up at frame 100 with 300 wait frames
					// returns at frame 401.
					if( frameCount - s_items[ i ].pick_up_frame > s_items[ i ].wait_frames_reappear )
					{
						s_items[ i ].enabled = true;

						List<NetConnection> all = s_server.Connections;
						if( all.Count > 0 )
						{
							NetOutgoingMessage om = s_server.CreateMessage();
					
							om.Write((byte)( MsgID.ITEM_CHANGE_STATE ));
							
							om.Write( (byte)i);//index
							
							om.Write( (byte) ITEM_COMMAND.ENABLE ); //command
							
							// No player triggers a respawn, so the who byte is 0.
							om.Write( (byte) 0); //who
							
							s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Marks an enabled, non-spawn item on the player's cube as picked up when the two are
		/// within ITEM_PICK_UP_DISTANCE, and broadcasts DISABLE with the player's index.
		/// </summary>
		static private void CheckPlayerItemsCollision( Player p )
		{
			if( p == null )
				return;
			
			Quaternion q = new Quaternion( p.qrotX, p.qrotY, p.qrotZ, p.qrotW );
			Matrix m = Matrix.CreateFromQuaternion( q);
			
			// Each position is transformed by the inverse of its own rotation matrix before the
			// distance is measured, so player and item are compared in their unrotated frames.
			Vector3 vector_player = Vector3.Transform( new Vector3( p.posX, p.posY, p.posZ ), Matrix.Invert(m) );
			
			
			for( int i = 0; i < GLOBALS.MAX_ITEMS; ++i )
			{
				if( s_items[ i ] != null && s_items[ i ].enabled )
				{
					if(  s_items[ i ].type != GLOBALS.ITEM_TYPE_SPAWN_POSITION && s_items[ i ].currentCubeIndex == p.currentCubeIndex )
					{
						// q is reused for each item; the player's vector was already computed from
						// it above.
						q.X = s_items[ i ].qrotX;
						q.Y = s_items[ i ].qrotY;
						q.Z = s_items[ i ].qrotZ;
						q.W = s_items[ i ].qrotW;
						
						m = Matrix.CreateFromQuaternion( q );
						Vector3 vector_item = Vector3.Transform( new Vector3( s_items[ i ].posX, s_items[ i ].posY, s_items[ i ].posZ ), Matrix.Invert(m) );
						
						if( Vector3.Distance( vector_player , vector_item) < GLOBALS.ITEM_PICK_UP_DISTANCE )
						{
							// pick_up_frame feeds the respawn timer in UpdateItems.
							s_items[ i ].enabled = false;
							s_items[ i ].pick_up_frame = frameCount;

							// The pickup goes to all connections, the picking player included.
							List<NetConnection> all = s_server.Connections;
							
							NetOutgoingMessage om = s_server.CreateMessage();
					
							om.Write((byte)( MsgID.ITEM_CHANGE_STATE ));
							
							om.Write( (byte)i);//index
							
							om.Write( (byte) ITEM_COMMAND.DISABLE); //command
							
							om.Write( (byte) p.index); //who
							
							s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
						}
					}
				}
			}
		}
		
		/// <summary>
		/// Keeps working while the Win32 message queue is empty: one Update pass, then every queued
		/// network message is handled before checking idleness again.
		/// </summary>
		static private void Application_Idle(Object sender, EventArgs e)
		{
			while (NativeMethods.AppStillIdle)
			{
				Update();
				NetIncomingMessage msg;
				// ReadMessage returns null once the queue is empty, ending this batch.
				while ((msg = s_server.ReadMessage()) != null)
				{
					switch (msg.MessageType)
					{
						case NetIncomingMessageType.VerboseDebugMessage:
						case NetIncomingMessageType.DebugMessage:
						case NetIncomingMessageType.WarningMessage:
						case NetIncomingMessageType.ErrorMessage:
							string text = msg.ReadString();
							Output(text);
						break;
						case NetIncomingMessageType.StatusChanged:
							// Status change payload is a status byte followed by a reason string,
							// read in that order.
							NetConnectionStatus status = (NetConnectionStatus)msg.ReadByte();
							string reason = msg.ReadString();
							Output(NetUtility.ToHexString(msg.SenderConnection.RemoteUniqueIdentifier) + " " + status + ": " + reason);

							// Any connect or disconnect re-syncs the form list and drops players
							// whose connection is gone.
							UpdateConnectionsList();
						break;
						case NetIncomingMessageType.Data:
							byte messageType = msg.ReadByte();
							switch( messageType )
							{
								case (byte)(MsgID.PLAYER_CONNECTED):
								{
									// Join handshake: register the slot, reply with the client's
									// own index, then send other players, frags, cubes, items and
									// guns, and finally announce the newcomer to everyone else.
									string player_name = msg.ReadString();
									Output( "Player connected: " + player_name);
									
									byte playerIndex = PlayerConnected( player_name, msg.SenderConnection.RemoteUniqueIdentifier );

									{
										NetOutgoingMessage om = s_server.CreateMessage();
										
										om.Write( (byte) ( MsgID.SEND_OWN_NAME ) );
										om.Write( playerIndex );
										s_server.SendMessage(om , msg.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);
											
										// Only other occupied slots are described; frags are sent
										// only when non-zero.
										for( int i = 0; i < MAX_PLAYERS; ++i)
										{
											if( s_players[ i ] != null && s_players[ i ].index != playerIndex )
											{
												{
													NetOutgoingMessage om2 = s_server.CreateMessage();
													
													om2.Write( (byte) ( MsgID.SEND_OTHER_PLAYER_NAME) );
													om2.Write( (byte)i );
													om2.Write( s_players[ i ].name );
											
													s_server.SendMessage(om2 , msg.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);
												}
												if( s_players[ i ].frags != 0 )
												{
													NetOutgoingMessage om2 = s_server.CreateMessage();

													om2.Write( (byte) ( MsgID.FRAGS ) );
													om2.Write( (byte)i );
													om2.Write( s_players[i].frags );
													om2.Write( 42 );

													s_server.SendMessage(om2 , msg.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);
												}
											}
										}
										
										// One message per cube; tiles are narrowed to one byte
										// each here, unlike the four-byte ints in the level file.
										for( int i = 0; i < GLOBALS.MAX_CUBES; ++i )//send cubes
										{
											NetOutgoingMessage om2 = s_server.CreateMessage();
											om2.Write( (byte) ( MsgID.SEND_CUBES_DATA) );
											om2.Write( (byte)i );
											
											for (int x = 0; x < Cube.numTiles; x++)
									            for (int y = 0; y < Cube.numTiles; y++)
												   for (int z = 0; z < Cube.numTiles; z++)
													   om2.Write( (byte)( GLOBALS.cubes[i].tiles[x, y, z]));
												
											s_server.SendMessage(om2 , msg.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);
										}
										//flush data
										s_server.FlushSendQueue();
										
										// Items come after the cube data has been flushed; each
										// message carries the same ten fields in the same order as
										// the ITEM_CREATE relay.
										for( int i = 0; i < GLOBALS.MAX_ITEMS ; ++i )
										{
											if( s_items[ i ] != null )
											{
												Item s = s_items[ i ];
												NetOutgoingMessage om2 = s_server.CreateMessage();
												om2.Write( (byte) ( MsgID.ITEM_CREATE ) );
												om2.Write( s.index ); 
												om2.Write( s.type ); 
												om2.Write( s.posX ); 
												om2.Write( s.posY ); 
												om2.Write( s.posZ ); 
												om2.Write( s.currentCubeIndex );
												om2.Write( s.qrotX ); 
												om2.Write( s.qrotY ); 
												om2.Write( s.qrotZ ); 
												om2.Write( s.qrotW ); 
												s_server.SendMessage(om2 , msg.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);
											}
										}
										
										// Only guns that differ from GUN_DEFAULT are sent, so the
										// client assumes the default for the rest.
										for( int i = 0; i < MAX_PLAYERS; ++i )
										{
											if( s_players[i] != null && s_players[ i ].currentGun != GLOBALS.GUN_DEFAULT )
											{
												NetOutgoingMessage om2 = s_server.CreateMessage();
												om2.Write( (byte) ( MsgID.PLAYER_CHANGE_GUN ) );
												om2.Write( (byte)i ); 
												om2.Write( s_players[ i ].currentGun ); 
												
												s_server.SendMessage(om2 , msg.SenderConnection, NetDeliveryMethod.ReliableOrdered, 0);
											}
										}
									
										
										//broadcast new player
										List<NetConnection> all = s_server.Connections; // get copy
										// Connections returns a copy, so removing the sender here
										// does not affect the server.
										all.Remove( msg.SenderConnection );
										
										if (all.Count > 0)
										{

											NetOutgoingMessage om2 = s_server.CreateMessage();
											om2.Write((byte)( MsgID.SEND_OTHER_PLAYER_NAME ));
											om2.Write(playerIndex);
											om2.Write(player_name);
											s_server.SendMessage(om2 , all, NetDeliveryMethod.ReliableOrdered, 0);
										}
										
										s_server.FlushSendQueue();
									}
									break;
								}
								case (byte)(MsgID.CHAT_TEXT):
								{
									// Chat is relayed to every other connection, prefixed with the
									// sender's unique id in hex rather than a player name.
									string chat = msg.ReadString();
									Output( "Broadcasting '" + chat + "'");

									// send message to all connections, to except sender
									List<NetConnection> all = s_server.Connections; // get copy
									all.Remove( msg.SenderConnection );

									// no need to send if there are no recipients
									if (all.Count > 0)
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										om.Write( (byte) ( MsgID.CHAT_TEXT ) );
										om.Write( (NetUtility.ToHexString(msg.SenderConnection.RemoteUniqueIdentifier) + " said: " + chat) );
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									break;
								}
								case (byte)(MsgID.MOVEMENT):
								{

									// The relay echoes the received message id first so recipients
									// decode it as MOVEMENT.
									NetOutgoingMessage om = s_server.CreateMessage();

									om.Write( messageType );


									int frameNum = msg.ReadInt32();
									
									
									Player pp = null;
									byte index = msg.ReadByte(); 

									// An unknown or empty slot gets a throwaway Player so the
									// message still parses and relays, but nothing is stored for
									// it.
									if ( index >= 0 && index < MAX_PLAYERS && s_players[ index ] != null )
									{
										pp = s_players[ index ];
									}
									else
									{
										pp = new Player();
									}

									pp.index = index;
									
									// Fields must be read in the client's write order; a mismatch
									// shifts every later field.
									pp.posX = msg.ReadFloat();
									pp.posY =  msg.ReadFloat();
									pp.posZ =  msg.ReadFloat();
									
									pp.currentCubeIndex = msg.ReadByte();
									
									pp.qrotX = msg.ReadFloat();
									pp.qrotY = msg.ReadFloat();
									pp.qrotZ = msg.ReadFloat();
									pp.qrotW = msg.ReadFloat();
									
									pp.leftrightRot = msg.ReadFloat();
									pp.updownRot = msg.ReadFloat();
									
									pp.health = msg.ReadByte();
									

									// send message to all connections, to except sender
									List<NetConnection> all = s_server.Connections; // get copy
									all.Remove( msg.SenderConnection );

									// no need to send if there are no recipients
									if (all.Count > 0)
									{
										// The fields are written back in the order they were read
										// so recipients parse it like the sender's message.
										om.Write( frameNum );//frame number
									
										om.Write( pp.index );
										
										om.Write( pp.posX );
										om.Write( pp.posY );
										om.Write( pp.posZ );
										
										om.Write( pp.currentCubeIndex );
										
										om.Write( pp.qrotX );
										om.Write( pp.qrotY );
										om.Write( pp.qrotZ );
										om.Write( pp.qrotW );
										
										om.Write( pp.leftrightRot );
										om.Write( pp.updownRot );
										
										om.Write( pp.health );
										
										// Movement is sent unreliably because a later update
										// supersedes a lost one.
										s_server.SendMessage(om , all, NetDeliveryMethod.Unreliable, 0);
									}

									// Pickup runs even when nobody else is connected, using the
									// just-updated position.
									CheckPlayerItemsCollision( pp );
									break;
								}
								
								case (byte)(MsgID.PLAYER_KILLED):
								{
									// The sender is kept in the recipient list, so the kill report
									// comes back to it too.
									List<NetConnection> all = s_server.Connections; // get copy

									if (all.Count > 0)
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										om.Write( messageType );
										
										// Every field is read and copied to the relay in arrival
										// order; deceased and health exist only when killed_anyone
										// is true.
										byte killer = msg.ReadByte();
										om.Write( killer );
										
										bool someone_is_killed = msg.ReadBoolean();
										om.Write( someone_is_killed );
										
										bool killed_anyone = msg.ReadBoolean();
										om.Write( killed_anyone );
										
										if( killed_anyone )
										{
											byte deceased = msg.ReadByte();
											
											byte health = msg.ReadByte();
											om.Write( deceased );
											om.Write( health );
											
											if( deceased >= 0 && deceased < MAX_PLAYERS && s_players[ deceased ] != null )
											{
												// A kill counts only when the reported health is at
												// least the stored health and the deceased's last
												// counted death is older than PLAYER_RESURRECT_TIME
												// frames, so repeated reports in that window are
												// ignored.
												if( health >= s_players[ deceased ].health )
												if( frameCount - s_players[ deceased ].lastTimeKilled > GLOBALS.PLAYER_RESURRECT_TIME ) // 180 fames = 3 seconds / 60 HZ
												{
													s_players[ deceased ].lastTimeKilled = frameCount;
													
													// Self-kills and unknown killers leave frag counts
													// unchanged.
													if( killer != deceased )
														if( killer >=0 && killer < MAX_PLAYERS && s_players[ killer ] != null )
														{
															s_players[ killer ].frags++;
														}
													
													NetOutgoingMessage om2 = s_server.CreateMessage();
													om2.Write( (byte)MsgID.FRAGS );
													om2.Write( killer );
													// An unknown killer is reported with 0 frags.
													om2.Write( ( killer < MAX_PLAYERS && s_players[ killer ] != null ) ? s_players[ killer ].frags : 0 );
													om2.Write( deceased );
													
													if( s_server.Connections.Count > 0 )
														s_server.SendMessage(om2 , s_server.Connections, NetDeliveryMethod.ReliableOrdered, 0);
													
													s_server.FlushSendQueue();
												}
										
											}
										}
										// The original kill message is relayed to all whether or
										// not the kill was counted.
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									
								
									break;
								}
								
								case (byte)(MsgID.FRAGS):
								{
									// A client-reported frag count overwrites the stored one for a
									// known killer and is relayed to everyone, the sender
									// included.
									List<NetConnection> all = s_server.Connections; // get copy

									if (all.Count > 0 )
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										om.Write( messageType );
										
										byte killer = msg.ReadByte();
										int frags = msg.ReadInt32();
										byte deceased = msg.ReadByte();
										
										{
											if( killer < MAX_PLAYERS && s_players[ killer ] != null )
											{
												s_players[ killer ].frags = frags;
											}
										}
										
										om.Write( killer );
										om.Write( frags );
										om.Write( deceased );
										
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									break;
								}
								
								case (byte)(MsgID.VOXEL_CHANGE):
								{
									// Edits are applied through UpdateCubes, which ignores
									// out-of-range coordinates, yet the broadcast below goes out
									// regardless.
									byte cube_index =  msg.ReadByte();
									byte x =  msg.ReadByte();
									byte y =  msg.ReadByte();
									byte z =  msg.ReadByte();
									byte type =  msg.ReadByte();
									
									
									UpdateCubes( cube_index, x, y, z, type );
									
									
									List<NetConnection> all = s_server.Connections; // get copy
									if (all.Count > 0)
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										
										// Sent under a separate broadcast id and to the sender
										// too, so every client applies the same edit.
										om.Write( (byte) ( MsgID.VOXEL_CHANGE_BROADCAST ) );
										
										om.Write( cube_index );
										
										om.Write( x );
										om.Write( y );
										om.Write( z );
										om.Write( type );
										
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									break;
								}
								
								case (byte)(MsgID.ITEM_CREATE):
								{
									// The client-sent item replaces whatever is in its slot; the
									// relay is sent to all connections even if the index was out
									// of range.
									Item item = new Item();
									
									item.index =  msg.ReadByte();
									item.type =  msg.ReadByte();
									item.posX =  msg.ReadFloat();
									item.posY =  msg.ReadFloat();
									item.posZ =  msg.ReadFloat();
									item.currentCubeIndex =  msg.ReadByte();
									item.qrotX =  msg.ReadFloat();
									item.qrotY =  msg.ReadFloat();
									item.qrotZ =  msg.ReadFloat();
									item.qrotW =  msg.ReadFloat();
									
									if( item.index >= 0 && item.index < GLOBALS.MAX_ITEMS )
										s_items[ item.index ] = item;

									List<NetConnection> all = s_server.Connections; // get copy
									if (all.Count > 0)
									{
										NetOutgoingMessage om = s_server.CreateMessage();

										om.Write( (byte) ( MsgID.ITEM_CREATE ) );
										om.Write( item.index ); 
										om.Write( item.type ); 
										om.Write( item.posX ); 
										om.Write( item.posY ); 
										om.Write( item.posZ ); 
										om.Write( item.currentCubeIndex ); 
										om.Write( item.qrotX ); 
										om.Write( item.qrotY ); 
										om.Write( item.qrotZ ); 
										om.Write( item.qrotW ); 

										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									break;
								}
								
								case (byte)(MsgID.ITEM_CHANGE_STATE):
								{
									// The third byte means the acting player for most commands but
									// the new type for CHANGE_TYPE.
									byte index =  msg.ReadByte();
									byte command =  msg.ReadByte();
									byte who =  msg.ReadByte();
									
									if( index >= 0 && index < GLOBALS.MAX_ITEMS )
									if( s_items[ index ] != null )
									{
										// Only CHANGE_TYPE and REMOVE change server state; other
										// commands are just relayed.
										if( command == (byte) ITEM_COMMAND.CHANGE_TYPE )
											s_items[ index ].type = who;
										else
										if( command == (byte) ITEM_COMMAND.REMOVE )
											s_items[ index ] = null;
									}
									
									List<NetConnection> all = s_server.Connections; // get copy
									if (all.Count > 0)
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										
										om.Write( (byte) ( MsgID.ITEM_CHANGE_STATE ) );
										
										om.Write( index );
										om.Write( command );
										om.Write( who );
										
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									break;
								}
								
								
								case ( (byte) MsgID.PLAYER_CHANGE_GUN ):
								{
									// The gun change is relayed to others before validation, then
									// stored only for a valid player slot and gun number.
									List<NetConnection> all = s_server.Connections; // get copy
									all.Remove( msg.SenderConnection );
									
									byte who = msg.ReadByte();
									byte what = msg.ReadByte();
									
									if( all.Count > 0 )
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										om.Write( (byte) (MsgID.PLAYER_CHANGE_GUN ) );
										om.Write( who ); 
										om.Write( what ); 
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
									}
									
									if( who < 0 ||  who >= MAX_PLAYERS)
										break;
									if( s_players[ who ] == null )
										break;
									if( what < 0 || what >= GLOBALS.MAX_GUNS )
										break;
									// Stored so that later joiners receive it in the join
									// handshake.
									s_players[ who ].currentGun = what;
									break;
								}
								
								case ( (byte) MsgID.PLAYER_HIT ):
								{
									
									// Hit data is passed through untouched and unreliably; its
									// fields are read only when someone will receive them.
									List<NetConnection> all = s_server.Connections; // get copy
									all.Remove( msg.SenderConnection );
									
									if( all.Count > 0 )
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										
										om.Write( (byte) (MsgID.PLAYER_HIT ) );
										
										om.Write( msg.ReadByte() ); 
										om.Write( msg.ReadByte() ); 
										
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										
										s_server.SendMessage(om , all, NetDeliveryMethod.Unreliable, 0);
										
										
										s_server.FlushSendQueue();
									}
									
									break;
								}
								
								case ( (byte) MsgID.PLAYER_SHOT ):
								{
									
									List<NetConnection> all = s_server.Connections; // get copy
									all.Remove( msg.SenderConnection );
									
									if( all.Count > 0 )
									{
										NetOutgoingMessage om = s_server.CreateMessage();
										
										om.Write( messageType ); 
										
										om.Write( msg.ReadByte() ); 
										om.Write( msg.ReadByte() ); 
										
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										
										// Unlike PLAYER_HIT, a shot carries an extra byte between
										// the position and the rotation.
										om.Write( msg.ReadByte() );
	
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										om.Write( msg.ReadFloat() );
										
										// Shots are relayed reliably and flushed immediately.
										s_server.SendMessage(om , all, NetDeliveryMethod.ReliableOrdered, 0);
										
										
										s_server.FlushSendQueue();
									}
									
									break;
								}
							}
							break;
						default:
							Output(
							"Unhandled type: " + msg.MessageType + " "
							+ msg.LengthBytes + " bytes " + msg.DeliveryMethod + "|" + msg.SequenceChannel);
							break;
						}
					}
					// Yields the rest of the time slice before the next idle pass.
					Thread.Sleep(0);
				}
			}
	

		
		/// <summary>
		/// Writes one tile after checking the cube index and that x, y and z fall inside
		/// Cube.numTiles.
		/// </summary>
		static private void UpdateCubes( byte cube_index, byte x, byte y, byte z, byte type)
		{
			if( cube_index < 0 ||  cube_index >= GLOBALS.MAX_CUBES )
				return;
			
			if( x >= Cube.numTiles || y >= Cube.numTiles || z >= Cube.numTiles )
				return;
			
			GLOBALS.cubes[cube_index].tiles[ x, y, z] = (type > 0)?(type):(0);
		}
		
		/// <summary>
		/// Rebuilds the connection list box and drops every player whose connection id no longer
		/// matches a live connection.
		/// </summary>
		static private void UpdateConnectionsList()
		{
			s_form.listBox1.Items.Clear();


			// One flag per slot, set when any current connection owns that slot.
			bool[] playerWithIndexStillLogged = new bool[ MAX_PLAYERS ];
			for( int i = 0; i < MAX_PLAYERS; ++i )
				playerWithIndexStillLogged[ i ] = false;

			foreach (NetConnection conn in s_server.Connections)
			{
				string str = NetUtility.ToHexString(conn.RemoteUniqueIdentifier) + " from " +
					conn.RemoteEndPoint.ToString() + " [" + conn.Status + "]";
				s_form.listBox1.Items.Add(str);
				
				for( int i = 0; i < MAX_PLAYERS; ++i )
				{
					if( s_players[ i ] != null && s_players[ i ].unique_connection == conn.RemoteUniqueIdentifier )
						playerWithIndexStillLogged[ i ] = true;
				}
			}
			
			// Dropping happens after the scan, so DropPlayer's broadcast reaches only the
			// connections still listed.
			for( int i = 0; i < MAX_PLAYERS; ++i )
			{
				if( s_players[ i ] != null && !playerWithIndexStillLogged[ i ] )
					DropPlayer( (byte)i );
			}
		}

		static public void StartServer()
		{
			s_server.Start();
		}

		/// <summary>
		/// The level is saved before the network shuts down, so edits made during the session are
		/// kept.
		/// </summary>
		static public void Shutdown()
		{
			SaveLevel();
			s_server.Shutdown("Requested by user");
		}

		/// <summary>
		/// Toggles the settings window: hides it when shown, otherwise shows it, creating a new one
		/// if none exists or the old one was disposed.
		/// </summary>
		static public void DisplaySettings()
		{
			if (s_settingsWindow != null && s_settingsWindow.Visible)
			{
				s_settingsWindow.Hide();
			}
			else
			{
				if (s_settingsWindow == null || s_settingsWindow.IsDisposed)
					s_settingsWindow = new NetPeerSettingsWindow("Chat server settings", s_server);
				s_settingsWindow.Show();
			}
		}
	}
}
