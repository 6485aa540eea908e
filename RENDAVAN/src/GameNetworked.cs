/*
 * Runs the client of a networked first-person shooter whose level is eight cubic rooms of tiles.
 * Each face of a room opens into a neighbour, and a rotation is applied when a player or ray
 * crosses that face. The constructor asks for a name and a server, then connects through Lidgren;
 * GotMessage drains server messages into the shared players, items, cubes and bullets state, and
 * its handlers that touch rooms, guns or sounds rely on LoadContent having built them. Each Update
 * reads input, applies gravity, movement and tile collision, advances bullets and particles, and
 * then sends either an index request or the local position. Shooting, editing and bullets share
 * one ray walk that tests a room, finds the face the ray leaves by, swaps in the neighbour's index
 * and rotation, and recurses; Draw renders neighbours through stencil-masked face quads before the
 * gun and HUD.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Audio;
using Lidgren.Network;
using System.Threading;

namespace _RENDAVAN
{
    /// <summary>
    /// Holds all client state in one Game subclass. Players, items and rooms are indexed by the
    /// same slot numbers the server uses in its messages, so an index read from the network
    /// addresses these arrays directly once its bounds are checked.
    /// </summary>
    public class GameNetworked : Game
    {
        /// <summary>
        /// ProcessInput multiplies this by the mouse offset in pixels and by the frame time in
        /// seconds. For example, a 10 pixel move in a 1/60 s frame turns the view by 0.2617994 * 10
        /// / 60, about 0.044 radians.
        /// </summary>
        const float rotationSpeed = 0.2617994f;
        /// <summary>
        /// AddToCameraPosition multiplies the input vector, already scaled by frame seconds, by
        /// this value. A held key at 60 frames per second therefore moves the player 96 / 60 = 1.6
        /// units per frame.
        /// </summary>
        const float moveSpeed = 96f;
        GraphicsDeviceManager graphics;
        SpriteBatch spriteBatch;
        GraphicsDevice device;
        SoundEffect soundGunFired;
        SoundEffect soundPain;
        SoundEffect soundDeath;
        SoundEffect soundMedikitSmall;
        SoundEffect soundMedikitLarge;
        SoundEffect soundHeartBeatTemp;
        /// <summary>
        /// This is an instance rather than the SoundEffect itself, so Update can change its volume
        /// and pause or resume it every frame.
        /// </summary>
        SoundEffectInstance soundHeartBeat;
        SoundEffect soundWeaponPickUp;
        SoundEffect soundExplosion;
        Effect effect;
        Matrix viewMatrix;
        Matrix projectionMatrix;
        /// <summary>
        /// A single quad that DrawCube moves onto whichever room face it is drawing through. Its
        /// zero color means it only marks the stencil buffer and adds nothing to the picture.
        /// </summary>
        VertexPositionColor[] faceVerts;
        int[] faceIndices;
        /// <summary>
        /// Twenty-four corners, four per face, used to draw the wireframe edit cursor in creative
        /// mode.
        /// </summary>
        VertexPositionColor[] cubeVerts;
        int[] cubeIndices;
        /// <summary>
        /// Eye position in the shared room coordinates. Rays for shooting and editing start here,
        /// and UpdateViewMatrix eases its height toward the player instead of snapping it.
        /// </summary>
        Vector3 cameraPosition = new Vector3(0, 0, 0);
        /// <summary>
        /// Captured right after the mouse is centred. ProcessInput measures each frame's look delta
        /// against it and then re-centres the mouse, so the delta is always taken from the same
        /// point.
        /// </summary>
        MouseState originalMouseState;
        MouseState oldMouseState;
        KeyboardState oldKeyState;
        /// <summary>
        /// G in creative mode toggles this together with isCollisions, which gives free flight
        /// through walls; pressing O sets both back to true.
        /// </summary>
        bool isGravity = true;
        bool isCollisions = true;
        /// <summary>
        /// True only while Space is held during the current ProcessInput call; Update uses it both
        /// to start a jump and to cut one short.
        /// </summary>
        bool isJumping;
        /// <summary>
        /// Eight rooms built in LoadContent. Many checks in this class hard-code the bound 8 rather
        /// than reading cubes.Length.
        /// </summary>
        Cube[] cubes;
        Gun[] guns;
        /// <summary>
        /// Index of the gun that is drawn and fired. During a switch it changes only halfway
        /// through the animation in DrawGun, not when EquipWeapon is called.
        /// </summary>
        int gunIndex;
        /// <summary>
        /// Minimum number of frames between shots. ShootAtPlayers sets it to the fired gun's
        /// fireRate, so it always holds the rate of the last gun that fired.
        /// </summary>
        int gunWaitTillWeCanFire = 0;
        GunState gunState = GunState.GUN_STATE_READY;
        /// <summary>
        /// Target of a pending switch; DrawGun copies it into gunIndex once the switch animation
        /// passes its midpoint.
        /// </summary>
        int nextGunIndex = 0;
        /// <summary>
        /// Extra pitch in radians added to the drawn gun after a shot. DrawGun decays it by 0.9
        /// each drawn frame and snaps it to zero below 0.05.
        /// </summary>
        float animationGunRecoil = 0.0f;
        /// <summary>
        /// Zero means no switch is running. EquipWeapon sets it only while it is zero, so a second
        /// switch started mid-animation keeps the first one's timing.
        /// </summary>
        int animationGunSwitchingStart = 0;
        int animationGunSwitchingLength = 12; // Measured in frames 
        /// <summary>
        /// Created in SetUpCamera, then its matrix is refreshed in UpdateViewMatrix. DrawCube uses
        /// it to skip rooms that are outside the view.
        /// </summary>
        BoundingFrustum frustum;
        Texture2D tileTex, gunTex, playerTex, medpackTex;
        Texture2D particleTex;
        Texture2D crosshairTex;
        Texture2D overlayTex;
        SpriteFont msgFont;
        ModelMesh gunMesh;
        ModelMesh gunArmMesh;
        ModelMesh playerMesh;
        ModelMesh playerHeadMesh;
        ModelMesh medpackMesh;
        Model flashModel;
        Model trailModel;
        Model splashModel;
        Model bulletModel;
        Model explosionModel;
        /// <summary>
        /// Used both as the clear color and as the fog color passed to the effect, so distant
        /// geometry fades into the background.
        /// </summary>
        Color fogClr = new Color(0.1f, 0.1f, 0.1f, 1.0f);
        /// <summary>
        /// Tile type placed by right-click editing. The scroll wheel cycles it through 0, 1 and 2
        /// and wraps in both directions.
        /// </summary>
        int currentTileType = 1;
        /// <summary>
        /// Position of the wireframe edit cursor in the shared coordinates. EditTile and
        /// GetMouseCube set it to the cell they are about to change.
        /// </summary>
        Vector3 editCubePos;
        /// <summary>
        /// Accumulates frame time while health is above 100, so that Update can drain one point per
        /// second.
        /// </summary>
        TimeSpan elapsedTime = TimeSpan.Zero;

        /// <summary>
        /// Appended to "hc0" to form the save file name, so with the value 0 the file is named
        /// hc00.
        /// </summary>
        int currentSaveIndex = 0;
        /// <summary>
        /// Returns the file's lines joined with no separator, so "abc\ndef" comes back as "abcdef".
        /// A missing file is printed to the console and yields the empty string; other I/O errors
        /// are not caught here.
        /// </summary>
        public static string ReadTxtFile(string filename)
        {
            string line;
            string result = "";
            try
            {
                using (StreamReader reader = new System.IO.StreamReader(filename))
                {
                    while ((line = reader.ReadLine()) != null){
                        result += line;
                    }
                    return result;
                }
            }
            catch (FileNotFoundException e)
            {
                Console.WriteLine(e);
                return "";
            }
        }

        /// <summary>
        /// Creates the file or overwrites it completely.
        /// </summary>
        public static void SaveTxtFile(string filename, string content)
        {
            System.IO.File.WriteAllText(filename, content);
        }

        /// <summary>
        /// The Lidgren client. The constructor turns automatic flushing off, so every send in this
        /// class is followed by an explicit FlushSendQueue.
        /// </summary>
        NetClient s_client;
        /// <summary>
        /// Starts well in the past so the first shot passes the fire-rate check: frameCounter minus
        /// -100 is at least 100, which exceeds the initial wait of 0.
        /// </summary>
        int playerLastShot = -100;
       
        /// <summary>
        /// Incremented once per Update. It serves as the clock for shot timing, resurrection,
        /// message expiry, animations, and as the sequence number sent with positions.
        /// </summary>
        int frameCounter = 0;
        Random rnd = new Random();
        string playerName;
        /// <summary>
        /// byte.MaxValue marks that the server has not yet assigned an index. GetPlayer returns
        /// null for any index at or above MAX_PLAYERS, so most per-player code does nothing until
        /// 0x00 arrives.
        /// </summary>
        byte playerIndex = byte.MaxValue;
        /// <summary>
        /// Becomes true once the first 0x00 message arrives. Until then UpdateNetwork keeps sending
        /// the index request every frame.
        /// </summary>
        bool isConnected = false;
        bool playerIsDead = false;
        /// <summary>
        /// Frame at which the local player died. Update resurrects the player once more than
        /// GLOBALS.PLAYER_RESURRECT_TIME frames have passed since then.
        /// </summary>
        int playerDeadTime = 0;
        /// <summary>
        /// Slot per server index; null means that slot is empty.
        /// </summary>
        Player[] players;
        Item[] items;
        List<Bullet> bullets;
        int[] gameState;
        /// <summary>
        /// One-element buffers reused by CastToInt and CastFromInt to copy a float's four bytes
        /// into an int and back.
        /// </summary>
        float[] _floatcast;
        int[] _intcast;
        /// <summary>
        /// Set to 1 when the local player is hit and lowered by 0.05 every Update. Draw shows the
        /// red overlay while it is above zero, which lasts about 20 frames.
        /// </summary>
        float overlayIntensity = 1.0f;
        /// <summary>
        /// Frame at which ProcessInput takes one automatic screenshot. rnd.Next excludes the upper
        /// bound, so the value lies between 200 and 1499.
        /// </summary>
        int _autoshotFrameCount=0;
        /// <summary>
        /// Tile coordinates picked with R in creative mode. When the third one is added,
        /// CreateAreaBoxes fills their bounding box and clears the list.
        /// </summary>
        List<Vector3> areaCubePositions;
        /// <summary>
        /// Six unit axes in the same order as every room's adjacentCubes array. A direction's dot
        /// product above 0.9 with entry i selects neighbour i, which is how crossings find the face
        /// index.
        /// </summary>
        Vector3[] dirs;
        /// <summary>
        /// Kill feed entries, each stamped with the frame it was added; Draw drops them after
        /// GLOBALS.MESSAGE_DISPLAY_TIME frames.
        /// </summary>
        List<Message> messages;
        /// <summary>
        /// Per-target damage summed over all pellets of one shot, so a shotgun blast sends one
        /// damage message per player it hit.
        /// </summary>
        int[] _damage_to_players = new int[GLOBALS.MAX_PLAYERS];

        /// <summary>
        /// Sets up networking and the empty slot arrays, asks for a user name and a server address
        /// with modal dialogs, stores both for next time, and connects on port 14242. The dialogs
        /// block before the game window runs. Rooms and guns do not exist yet; LoadContent builds
        /// them later.
        /// </summary>
        public GameNetworked()
        {
            graphics = new GraphicsDeviceManager(this);
            Content.RootDirectory = "Content";

            // Lidgren only lets peers with the same application identifier connect, so "chat" must
            // match the server's configuration.
            NetPeerConfiguration config = new NetPeerConfiguration("chat");
            // With automatic flushing off, queued messages leave only when FlushSendQueue is
            // called; every send path in this class calls it right after sending.
            config.AutoFlushSendQueue = false;
            s_client = new NetClient(config);
            // GotMessage is invoked when data arrives and reads every message that is waiting.
            s_client.RegisterReceivedCallback(new SendOrPostCallback(GotMessage));
            _floatcast = new float[1];
            _intcast = new int[1];
            gameState = new int[10];
            players = new Player[GLOBALS.MAX_PLAYERS];
            for (int i = 0; i < GLOBALS.MAX_PLAYERS; i++)
            {
                players[i] = null;
            }
            items = new Item[GLOBALS.MAX_ITEMS];
            for (int i = 0; i < GLOBALS.MAX_ITEMS; i++)
            {
                items[i] = null;
            }
            areaCubePositions = new List<Vector3>();
            _autoshotFrameCount = rnd.Next(200, 1500);
            messages = new List<Message>();

            // The name saved last time is offered as the dialog's default, and "anon" is used when
            // none was saved.
            playerName = ReadTxtFile("player_name.txt");
            if (playerName == "")
                playerName = "anon";
            playerName = Prompt.ShowDialog("Enter username", "Username", playerName);
            SaveTxtFile("player_name.txt", playerName);
            playerIndex = byte.MaxValue;
            // The same save-and-prefill pattern for the server address, with the local machine as
            // the fallback.
            string connectIP = ReadTxtFile("server_ip.txt");
            if (connectIP == "")
                connectIP = "127.0.0.1";

            connectIP = Prompt.ShowDialog("Server IP", "Server IP", connectIP);
            SaveTxtFile("server_ip.txt", connectIP);

            // Connecting only starts the handshake. The player slot is requested later, from
            // UpdateNetwork, once the game loop runs.
            Connect(connectIP, 14242);

        }

        /// <summary>
        /// Appends a kill-feed line stamped with the current frame; Draw prints every entry and
        /// expires old ones.
        /// </summary>
        void DoMessage(String text)
        {
            Message message = new Message();
            message.text = text;
            message.frameCount = frameCounter;
            messages.Add(message);
        }

        /// <summary>
        /// Log sink for network events, debug text and chat; it writes only to the console.
        /// </summary>
        void Output(string text)
        {
            Console.WriteLine(text);
        }

        /// <summary>
        /// Fills the slot for a player announced by the server, replacing anything already there.
        /// An index outside the array is ignored. The new player has a 6x12x8 box at the origin
        /// with 100 health and frameCount 0, so that player's first position update with a positive
        /// frame number is accepted.
        /// </summary>
        void CreatePlayer(byte index, string name)
        {
            if (index >= players.Length)
                return;
            Player player = new Player(0, 0, 0, 6f, 12f, 8f);
            player.index = index;
            player.name = name;
            player.frameCount = 0;
            player.pos = new Vector3(0, 0, 0);
            player.health = 100;
            player.currentCubeIndex = 0;
            players[index] = player;

            // A newly created local player starts dead so that ResurrectPlayer places it.
            // playerDeadTime is backdated so that frameCounter - playerDeadTime exceeds the
            // resurrect time just over 10 frames later: with R the resurrect time and f the
            // current frame, the test becomes frameCounter > f + 10.
            if (index == playerIndex)
            {
                playerIsDead = true;
                playerDeadTime = frameCounter - GLOBALS.PLAYER_RESURRECT_TIME + 10;
            }
        }

        /// <summary>
        /// Respawns the local player once its death timer has run out. Items of type 13, enabled or
        /// not, serve as spawn points: one is chosen at random, and its position, room and rotation
        /// are copied. Without any such item the player lands at a random spot in the current room.
        /// Afterwards Respawn resets the player and the default gun is equipped.
        /// </summary>
        void ResurrectPlayer()
        {
            if (playerIsDead == false)
                return;

            if (GetPlayer() == null)
                return;

            playerIsDead = false;

            List<int> freeRespawnPoints = new List<int>();

            for (int i = 0; i < GLOBALS.MAX_ITEMS; ++i)
            {
                if (items[i] != null && items[i].type == 13)
                {
                    freeRespawnPoints.Add(i);
                }
            }

            if (freeRespawnPoints.Count > 0)
            {
                int respa_index = rnd.Next(0, freeRespawnPoints.Count);
                int itemIndex = freeRespawnPoints[respa_index];
                Item item = items[itemIndex];
                Player player = GetPlayer();
                player.pos = item.pos;
                player.currentCubeIndex = item.currentCubeIndex;
                player.currentRotation = item.currentRotation;
            }
            else
            {
                // rnd.Next excludes its upper bound, so X and Z are whole numbers from -60 to 59.
                // The room and rotation are left unchanged in this branch.
                players[playerIndex].pos.X = rnd.Next(-60, 60);
                players[playerIndex].pos.Y = 0;
                players[playerIndex].pos.Z = rnd.Next(-60, 60);
            }
            players[playerIndex].Respawn();
            // EquipWeapon does nothing when the default gun is already the current one, and no
            // switch message is sent in that case.
            EquipWeapon(players[playerIndex].GetDefaultGun());
        }

        /// <summary>
        /// Renders one frame into the back buffer, reads it back as one int per pixel, copies it
        /// into a texture of the back buffer's format, and saves it as a PNG named prefix, an
        /// underscore and a fresh GUID. A failure while writing is printed, and the texture is
        /// always disposed.
        /// </summary>
        public void ScreenShot(string prefix)
        {
            int w = device.PresentationParameters.BackBufferWidth;
            int h = device.PresentationParameters.BackBufferHeight;

            //Force a frame to be drawn (otherwise back buffer is empty) :
            Draw(new GameTime());

            //Pull the picture from the buffer 
            int[] backBuffer = new int[w * h];
            // The array must hold exactly width times height elements, which is how it was sized
            // above.
            device.GetBackBufferData(backBuffer);

            //Copy to texture
            Texture2D texture = new Texture2D(GraphicsDevice, w, h, false, GraphicsDevice.PresentationParameters.BackBufferFormat);
            texture.SetData(backBuffer);

            //Save to file
            try
            {
                // The GUID keeps names unique between shots. A missing target directory makes
                // OpenWrite throw, and the catch below prints that error.
                using (Stream s = File.OpenWrite(prefix + "_" + Guid.NewGuid().ToString() + ".png"))
                {
                    texture.SaveAsPng(s, w, h);
                    s.Close();
                }
            }
            catch (Exception e) { Console.WriteLine(e); }
            texture.Dispose();
        }

        /// <summary>
        /// Called whenever messages are waiting, it reads until the queue is empty and handles each
        /// one by its Lidgren type. Inside the Data case, break leaves handling of the current
        /// message only; the loop then goes on with the next one.
        /// </summary>
        public void GotMessage(object peer)
        {
            // Everything coming from the server is handled here.

            NetIncomingMessage msg;
            while ((msg = s_client.ReadMessage()) != null)
            {
                switch (msg.MessageType)
                {
                    case NetIncomingMessageType.VerboseDebugMessage:
                    case NetIncomingMessageType.DebugMessage:
                    case NetIncomingMessageType.WarningMessage:
                    case NetIncomingMessageType.ErrorMessage:
                        // Lidgren's diagnostic messages carry one string, which is only logged.
                        string text = msg.ReadString();
                        Output(text);
                        break;

                    case NetIncomingMessageType.StatusChanged:
                        // A status message carries the new status byte followed by a reason
                        // string, and both must be read in that order.
                        NetConnectionStatus status = (NetConnectionStatus)msg.ReadByte();

                        // Every status other than Connected prints the "Disconnected..." line, and
                        // Disconnected additionally prints its own line below.
                        if (status == NetConnectionStatus.Connected)
                            Output("Connected");
                        else
                            Output("Disconnected...");

                        if(status == NetConnectionStatus.Disconnected)
                            Output("Disconnected");

                        string reason = msg.ReadString();
                        Output(status.ToString() + ": " + reason);

                        break;

                    case NetIncomingMessageType.Data:
                        // message format:
                        // 1 byte: messageType

                        // messageType = 0x00 : player id assignment
                        // 1 byte: playerIndex for this particular client

                        // messageType = 0x01 : connection event
                        // 1 byte: playerIndex
                        // rest of bytes : playerName

                        // messageType = 0x02 : disconnection event
                        // 1 byte: playerIndex that disconnected

                        // messageType = 0x04 : chat message
                        // rest of bytes: UTF8 encoded string

                        // messageType = 0x05 : player location information
                        // 4 bytes: int frameNumber
                        // 1 byte:  playerIndex
                        // 4 bytes: position.x
                        // 4 bytes: position.y
                        // 4 bytes: position.z
                        // 1 byte : currentCubeIndex
                        // 4 bytes: currentRotation.x
                        // 4 bytes: currentRotation.y
                        // 4 bytes: currentRotation.z
                        // 4 bytes: currentRotation.w
                        // 4 bytes: leftrightRot
                        // 4 bytes: updownRot
                        // 1 bytes: health

                        // messageType = 0x06 : player damage
                        // 1 byte: playerIndex of player that caused this damage
                        // 1 byte: bool if the player fired his gun
                        // 1 byte: bool if a player was hit
                        // 1 bytes: playerIndex of player that is hit
                        // 1 byte: damageAmount the player suffered

                        // messageType = 0x07 : player died
                        // 1 byte: playerIndex of player that got the kill
                        // 4 byte: int new total frag count of player
                        // 1 byte: playerIndex of player that died

                        // messageType = 0x0b : edit level start pieces
                        // 1 byte: cube index
                        // 1 byte: x location
                        // 1 byte: y location
                        // 1 byte: z location
                        // 1 byte: type location

                        // messageType = 0x0c : level data
                        // 1 byte: cube index
                        // 512 bytes: cube data

                        // messageType = 0x0d : create item on level, follows after receiving message 0x0c
                        // 1 byte: item index
                        // 1 byte: type
                        // 4 byte: pos.x
                        // 4 byte: pos.y
                        // 4 byte: pos.z
                        // 1 byte: currentCubeIndex
                        // 4 byte: rotation matrix quaternion.x
                        // 4 byte: rotation matrix quaternion.y
                        // 4 byte: rotation matrix quaternion.z
                        // 4 byte: rotation matrix quaternion.w

                        // messageType = 0x0e : edit item properties message
                        // 1 byte: item index
                        // 1 byte: item operation
                        // 1 byte: integer parameter

                        // messageType = 0x0f : player equip weapon message
                        // 1 byte: player index
                        // 1 byte: gun index

                        // messageType = 0x10 : player shoot message
                        // 1 byte: player index
                        // 1 byte: gun index
                        // 4 byte: ray.Position.x
                        // 4 byte: ray.Position.y
                        // 4 byte: ray.Position.z
                        // 4 byte: ray.Direction.x
                        // 4 byte: ray.Direction.y
                        // 4 byte: ray.Direction.z
                        // 4 byte: total distance traveled for bullet

                        // messageType = 0x11 : bullets in the level message
                        // 1 byte: player index
                        // 1 byte: gun index
                        // 4 byte: position.x
                        // 4 byte: position.y
                        // 4 byte: position.z
                        // 1 byte: current cube index
                        // 4 byte: rotation matrix quat.x
                        // 4 byte: rotation matrix quat.y
                        // 4 byte: rotation matrix quat.z
                        // 4 byte: rotation matrix quat.w

                        byte messageType = msg.ReadByte();
                        // Only the first 0x00 is honoured. Later ones are skipped without reading
                        // their payload, and that does no harm because every message is read on
                        // its own.
                        if (messageType == 0x00)
                        {
                            // client should be sent an index after establishing connection.
                            if (isConnected == false)
                            {
                                isConnected = true;
                                byte messageSenderIndex = msg.ReadByte();
                                playerIndex = messageSenderIndex;

                                // CreatePlayer marks this new local player as dead, so it is
                                // placed by ResurrectPlayer a few frames later.
                                CreatePlayer(messageSenderIndex, playerName);
                            }
                        }
                        // Announces a player with the slot index and name. An existing slot with
                        // that index is overwritten.
                        if (messageType == 0x01)
                        {
                            byte messageSenderIndex = msg.ReadByte();
                            string playerConnectedName = msg.ReadString();
                            Output("Player connected: " + playerConnectedName);
                            CreatePlayer(messageSenderIndex, playerConnectedName);
                        }
                        if (messageType == 0x02)
                        {
                            byte messageSenderIndex = msg.ReadByte();

                            // Clearing the slot also stops that player from being drawn, hit by
                            // traces or listed on the scoreboard.
                            if (messageSenderIndex < GLOBALS.MAX_PLAYERS && players[messageSenderIndex] != null)
                            {
                                Output("Player disconnected: " + players[messageSenderIndex].name);
                                players[messageSenderIndex] = null;
                            }
                        }
                        if (messageType == 0x04)
                        {   // Chat message
                            string chatMessage = msg.ReadString();
                            Output(chatMessage);
                        }
                        // Inside this block the local variable playerIndex hides the field of the
                        // same name and holds the sender's slot, not the local player's.
                        if (messageType == 0x05)
                        {
                            // player position message
                            // 4 bytes: int frameNumber
                            // 1 byte:  playerIndex
                            // 4 bytes: position.x
                            // 4 bytes: position.y
                            // 4 bytes: position.z
                            // 1 byte : currentCubeIndex
                            // 4 bytes: currentRotation.x
                            // 4 bytes: currentRotation.y
                            // 4 bytes: currentRotation.z
                            // 4 bytes: currentRotation.w
                            // 4 bytes: leftrightRot
                            // 4 bytes: updownRot
                            // 1 bytes: health

                            int frameNumber = msg.ReadInt32();
                            byte playerIndex = msg.ReadByte();
                            // Positions travel unreliably and can arrive out of order, so an
                            // update is applied only if its frame number is newer than the last
                            // one applied for that player. A stale update is dropped with the rest
                            // of its payload left unread.
                            if ((0 <= playerIndex) && (playerIndex < GLOBALS.MAX_PLAYERS) && (players[playerIndex] != null) && (players[playerIndex].frameCount < frameNumber))
                            {
                                players[playerIndex].frameCount = frameNumber;

                                players[playerIndex].pos.X = msg.ReadFloat();
                                players[playerIndex].pos.Y = msg.ReadFloat();
                                players[playerIndex].pos.Z = msg.ReadFloat();
                                byte remoteCubeIndex = msg.ReadByte();
                                // A room index of 8 or more is ignored, but the position and
                                // rotation that follow are still applied in the room the player
                                // already had.
                                if (remoteCubeIndex < 8)
                                {
                                    players[playerIndex].currentCubeIndex = remoteCubeIndex;
                                }

                                // The sender wrote the rotation as a quaternion taken from its
                                // matrix with Decompose; here it is turned back into a matrix.
                                Quaternion rotQ = new Quaternion(msg.ReadFloat(), msg.ReadFloat(), msg.ReadFloat(), msg.ReadFloat());
                                players[playerIndex].currentRotation = Matrix.CreateFromQuaternion(rotQ);

                                players[playerIndex].leftrightRot = msg.ReadFloat();
                                players[playerIndex].updownRot = msg.ReadFloat();
                                // Health arrives as one byte, so it is always between 0 and 255
                                // here.
                                players[playerIndex].health = msg.ReadByte();
                            }
                        }

                        // The payload always starts with the shooter and a fired flag, then a hit
                        // flag. The target and amount bytes follow only when the hit flag is true,
                        // which is exactly how ShootAtPlayers and AreaEffect write them.
                        if (messageType == 0x06)
                        {   // Player fired gun

                            byte firingPlayerIndex = msg.ReadByte();
                            bool playerFiredGun = msg.ReadBoolean();

                            // Make others hear the gun being fired:
                            if (playerFiredGun)
                            {
                                // The shooter already played its own gun sound in ShootAtPlayers,
                                // so only other players' shots are voiced here.
                                if (firingPlayerIndex != playerIndex)
                                {
                                    PlayerFiredGun(firingPlayerIndex);
                                }
                            }

                            bool playerDealtDamage = msg.ReadBoolean();
                            if (playerDealtDamage)
                            {
                                byte playerHitIndex = msg.ReadByte();
                                byte damageAmount = msg.ReadByte();

                                // Here playerIndex is the field again, the local player's slot,
                                // because the hidden local variable was scoped to the 0x05 block.
                                if (playerHitIndex < GLOBALS.MAX_PLAYERS && players[playerHitIndex] != null)
                                {
                                    if (playerHitIndex == playerIndex)
                                    {
                                        overlayIntensity = 1.0f;
                                    }

                                    // Damage to a player already at zero or below is ignored, so a
                                    // death sound plays only on the hit that crosses zero. For
                                    // example, health 30 and damage 40 gives -10, the death sound
                                    // plays, and a second hit is ignored.
                                    if (players[playerHitIndex].health > 0)
                                    {
                                        players[playerHitIndex].health -= damageAmount;

                                        if (players[playerHitIndex].health <= 0)
                                        {
                                            soundDeath.Play();
                                            if (playerHitIndex == playerIndex)
                                            {
                                                // Starting the timer here lets Update call
                                                // ResurrectPlayer after
                                                // GLOBALS.PLAYER_RESURRECT_TIME frames.
                                                playerIsDead = true;
                                                playerDeadTime = frameCounter;
                                            }
                                        }
                                        else
                                        {
                                            soundPain.Play();
                                        }
                                    }
                                }

                            }
                        }

                        if (messageType == 0x07)
                        {   // Player got a kill
                            // 1 byte: playerIndex of player that got the kill
                            // 4 byte: int new total frag count of player
                            // 1 byte: playerIndex of player that died

                            byte playerGotKillIndex = msg.ReadByte();
                            int playerGotKillTotalFrag = msg.ReadInt32();

                            byte playerDiedIndex = msg.ReadByte();


                            // The server sends the killer's new total, which replaces the stored
                            // count rather than adding to it.
                            if ((0 <= playerGotKillIndex) && (playerGotKillIndex < GLOBALS.MAX_PLAYERS) && (players[playerGotKillIndex] != null))
                            {
                                players[playerGotKillIndex].frags = playerGotKillTotalFrag;
                            }

                            // The feed line needs both names, so it is written only when both
                            // slots are filled.
                            if ((0 <= playerDiedIndex) && (playerDiedIndex < GLOBALS.MAX_PLAYERS) &&
                                (players[playerDiedIndex] != null) &&
                                (0 <= playerGotKillIndex) && (playerGotKillIndex < GLOBALS.MAX_PLAYERS) &&
                                (players[playerGotKillIndex] != null))
                            {
                                String killText = players[playerGotKillIndex].name + " KILLED " + players[playerDiedIndex].name;
                                DoMessage(killText);
                            }
                        }

                        // A single tile change from the server; UpdateCubes checks the room and
                        // tile bounds before writing.
                        if (messageType == 0x0b)
                        {
                            // messageType = 0x0b : edit level start pieces
                            // 1 byte: cube index
                            // 1 byte: x location
                            // 1 byte: y location
                            // 1 byte: z location
                            // 1 byte: type location

                            byte cube_index, x, y, z, type;

                            cube_index = msg.ReadByte();
                            x = msg.ReadByte();
                            y = msg.ReadByte();
                            z = msg.ReadByte();
                            type = msg.ReadByte();

                            UpdateCubes(cube_index, x, y, z, type);
                        }
                        if (messageType == 0x0c)
                        {
                            // messageType = 0x0c : level data
                            // 1 byte: cube index
                            // 512 bytes: cube data

                            byte cube_index = msg.ReadByte();
                            // An out-of-range room skips the whole tile payload of this message.
                            if (cube_index < 0 || cube_index >= 8)
                            {
                                Output("Network error, LevelData index is out of bound(0,8)");
                                break;
                            }
                            // Reads Cube.numTiles cubed bytes with x outermost, then y, then z.
                            // The room's geometry is rebuilt only after all tiles are in.
                            for (int i = 0; i < Cube.numTiles; i++)
                            {
                                for (int j = 0; j < Cube.numTiles; j++)
                                {
                                    for (int n = 0; n < Cube.numTiles; n++)
                                    {
                                        cubes[cube_index].tiles[i, j, n] = msg.ReadByte();
                                    }
                                }
                            }
                            cubes[cube_index].GenerateGeometry();
                        }
                        if (messageType == 0x0d)
                        {
                            // messageType = 0x0d : create item on level, follows after receiving message 0x0c
                            // 1 byte: item index
                            // 1 byte: type
                            // 4 byte: pos.x
                            // 4 byte: pos.y
                            // 4 byte: pos.z
                            // 1 byte: currentCubeIndex
                            // 4 byte: rotation matrix quaternion.x
                            // 4 byte: rotation matrix quaternion.y
                            // 4 byte: rotation matrix quaternion.z
                            // 4 byte: rotation matrix quaternion.w
                            byte item_index, type, cube_index;
                            float posx, posy, posz;
                            item_index = msg.ReadByte();
                            type = msg.ReadByte();
                            posx = msg.ReadFloat();
                            posy = msg.ReadFloat();
                            posz = msg.ReadFloat();
                            cube_index = msg.ReadByte();

                            // The item is built before its slot and room are checked. It is stored
                            // only if both are valid, and it replaces whatever that slot held
                            // before.
                            Item item = new Item(posx, posy, posz, 6f, 6f);
                            item.type = type;
                            item.currentCubeIndex = cube_index;

                            Quaternion rotQuat = new Quaternion(msg.ReadFloat(), msg.ReadFloat(), msg.ReadFloat(), msg.ReadFloat());
                            item.currentRotation = Matrix.CreateFromQuaternion(rotQuat);

                            if (item_index >= 0 && item_index < GLOBALS.MAX_ITEMS && cube_index < 8)
                            {
                                items[item_index] = item;
                            }
                        }
                        // Operation 0 disables an item, 1 enables it, 2 sets its type to the
                        // parameter, and 3 deletes it. Any other operation byte changes nothing.
                        if (messageType == 0x0e)
                        {
                            // edit item properties message
                            // 1 byte: item index
                            // 1 byte: item operation
                            // 1 byte: integer parameter

                            byte item_index = msg.ReadByte();
                            byte item_operation = msg.ReadByte();
                            byte integer_param = msg.ReadByte();
                            if (item_index < 0 || item_index >= GLOBALS.MAX_ITEMS)
                                break;
                            if (items[item_index] == null)
                                break;

                            Item item = items[item_index];
                            if (item_operation == 0)// Item disabled
                            {
                                Output("Item disabled");
                                item.enabled = false;
                                // The parameter names the player who picked the item up. Only that
                                // client applies the effect, so health or a gun is granted exactly
                                // once.
                                if (integer_param == playerIndex && GetPlayer() != null)
                                {
                                    PickedUpItem(item_index);
                                }
                            }
                            if (item_operation == 1)
                            {
                                // Item enabled
                                Output("Item enabled");
                                item.enabled = true;
                            }
                            if (item_operation == 2)
                            {
                                Output("Item updated");
                                item.type = integer_param;
                            }
                            if (item_operation == 3)
                            {
                                Output("Item deleted");
                                items[item_index] = null;
                            }
                        }
                        // Only the drawn gun and the gun whose sound plays for this player change
                        // here. The local gunIndex is changed through EquipWeapon and DrawGun
                        // instead.
                        if (messageType == 0x0f)
                        {
                            // messageType = 0x0f : player equip weapon message
                            // 1 byte: player index
                            // 1 byte: gun index
                            byte player_index = msg.ReadByte();
                            byte gun_index = msg.ReadByte();

                            if (player_index < 0 || player_index >= GLOBALS.MAX_PLAYERS || gun_index < 0 || gun_index >= GLOBALS.MAX_GUNS || players[player_index] == null || guns[gun_index] == null)
                                break;

                            players[player_index].currentGun = gun_index;
                        }

                        // Replays another player's shot. Instant-hit guns draw a trail along the
                        // reported ray for the reported length. Projectile guns spawn a local
                        // visual bullet that flies and hits on this client.
                        if (messageType == 0x10)
                        {
                            // messageType = 0x10 : player shoot message
                            // 1 byte: player index
                            // 1 byte: gun index
                            // 4 byte: ray.Position.x
                            // 4 byte: ray.Position.y
                            // 4 byte: ray.Position.z
                            // 4 byte: ray.Direction.x
                            // 4 byte: ray.Direction.y
                            // 4 byte: ray.Direction.z
                            // 4 byte: total distance traveled for bullet

                            Ray r = new Ray();

                            byte player_index = msg.ReadByte();
                            byte gun_index = msg.ReadByte();
                            r.Position.X = msg.ReadFloat();
                            r.Position.Y = msg.ReadFloat();
                            r.Position.Z = msg.ReadFloat();
                            r.Direction.X = msg.ReadFloat();
                            r.Direction.Y = msg.ReadFloat();
                            r.Direction.Z = msg.ReadFloat();
                            // total dist
                            float total_dist = msg.ReadFloat();

                            if (gun_index < 0 || gun_index >= GLOBALS.MAX_GUNS || guns[gun_index] == null)
                                break;
                            if (player_index >= GLOBALS.MAX_PLAYERS || players[player_index] == null)
                                break;
                            if (guns[gun_index].instantHit == true)
                            {
                                DoShotTrail(player_index, gun_index, r, total_dist);
                            }
                            else
                            {
                                ShootVisualBullet(player_index, gun_index, r, total_dist);
                            }
                        }
                        // Replays an explosion that the shooter's client detected. The shooter id
                        // inside the bullet keeps AreaEffect from sending damage again from here,
                        // but a local player inside the radius still gets pushed.
                        if( messageType == 0x11 )
                        {
                            // messageType = 0x11 : bullets in the level message
                            // 1 byte: player index
                            // 1 byte: gun index
                            // 4 byte: position.x
                            // 4 byte: position.y
                            // 4 byte: position.z
                            // 1 byte: current cube index
                            // 4 byte: rotation matrix quat.x
                            // 4 byte: rotation matrix quat.y
                            // 4 byte: rotation matrix quat.z
                            // 4 byte: rotation matrix quat.w

                            Bullet bullet = new Bullet();

                            bullet.playerIndex = msg.ReadByte();
                            bullet.gunIndex = msg.ReadByte();
                            bullet.pos.X = msg.ReadFloat();
                            bullet.pos.Y = msg.ReadFloat();
                            bullet.pos.Z = msg.ReadFloat();
                            bullet.cubeIndex = msg.ReadByte();

                            Quaternion rot_quat = new Quaternion(msg.ReadFloat(), msg.ReadFloat(), msg.ReadFloat(), msg.ReadFloat());
                            bullet.rotationMatrix = Matrix.CreateFromQuaternion(rot_quat);

                            // Bounds are checked after the whole payload has been read, so
                            // rejecting the message still leaves the reads complete.
                            if (bullet.gunIndex < 0 || bullet.gunIndex >= GLOBALS.MAX_GUNS || guns[bullet.gunIndex] == null)
                                break;
                            if (bullet.cubeIndex < 0 || bullet.cubeIndex >= 8)
                                break;
                            DoExplosionParticleEffect(bullet);
                            AreaEffectAcrossCubes(bullet, guns[bullet.gunIndex].bulletAreaDamageRadius);
                        }
                        break;

                    default:
                        // Any other Lidgren message type is only logged with its size.
                        Output("Unhandled type: " + msg.MessageType + " " + msg.LengthBytes + " bytes");
                        break;
                }
            }
        }


        /// <summary>
        /// Draws another player's instant shot as trail particles. The walk starts in the shooter's
        /// room and runs through rooms until the reported distance is used up. Nothing is drawn
        /// until the local player exists.
        /// </summary>
        public void DoShotTrail(int player_index, int gun_index, Ray r, float maxDist)
        {
            if (GetPlayer() == null)
                return;
            float totalDist = 0;

            if (player_index < 0 || player_index >= GLOBALS.MAX_PLAYERS || players[player_index] == null)
                return;

            if (gun_index < 0 || gun_index >= GLOBALS.MAX_GUNS || guns[gun_index] == null)
                return;

            // The trace moves its room and rotation along; the shooter's own stay where they are.
            int cubeIndex = players[player_index].currentCubeIndex;
            Matrix rotationMatrix = players[player_index].currentRotation;
            RaytraceShotTrail(ref r, maxDist, ref totalDist, ref cubeIndex, ref rotationMatrix,
              guns[gun_index].particleSetup);
        }

        /// <summary>
        /// Applies a pickup that the server confirmed for the local player. Types 0 to 6 are guns:
        /// a gun not owned yet is granted and auto-equipped, but only if its index is higher than
        /// the current gun's. Type 11 heals up to 100, and only from below 100. Type 12 can go past
        /// 100, up to its own cap, and Update then drains the excess one point per second.
        /// </summary>
        public void PickedUpItem(int item_index)
        {
            Player player = GetPlayer();
            if (player == null)
                return;
            if (item_index >= 0 && item_index < GLOBALS.MAX_ITEMS && items[item_index] != null)
            {
                Item item = items[item_index];
                // guns 
                if (item.type >= 0 && item.type <= 6)
                {
                    // pick up sound
                    soundWeaponPickUp.Play();
                    bool equippedGun = false;
                    int gun_index = item.type;
                    if (gun_index >= 0 && gun_index < GLOBALS.MAX_GUNS)
                    {
                        if (!(player.ownedGuns[gun_index]))
                        {
                            player.ownedGuns[gun_index] = true;
                            equippedGun = true;
                        }
                    }
                    if (equippedGun)
                    {
                        if (gun_index > gunIndex)
                        {
                            EquipWeapon(gun_index);
                        }
                    }
                }
                else if (item.type == 11)
                {
                    // health medkit
                    if (player.health < 100)
                    {
                        // For example, with 90 health the result is the smaller of 100 and 90 plus
                        // GLOBALS.ITEM_HEALTH_SMALL, so the result never rises above 100.
                        player.health = Math.Min(100, player.health + GLOBALS.ITEM_HEALTH_SMALL);
                    }
                    soundMedikitSmall.Play();
                }
                else if (item.type == 12)
                {
                    // extra health medkit
                    player.health = Math.Min(GLOBALS.PLAYER_HEATH_MAX_WITH_LARGE_MEDIKIT, player.health + GLOBALS.ITEM_HEALTH_LARGE);
                    soundMedikitLarge.Play();
                }
            }
        }
        /// <summary>
        /// Starts the client's network thread and begins the handshake; the hail string travels
        /// with the connect request.
        /// </summary>
        public void Connect(string host, int port)
        {
            s_client.Start();
            NetOutgoingMessage outmsg = s_client.CreateMessage("This is the hail message");
            s_client.Connect(host, port, outmsg);
        }

        public void Shutdown()
        {
            s_client.Disconnect("Requested by user");
        }

        /// <summary>
        /// Sends chat text as message 0x04. Unreliable delivery means a lost chat line is not
        /// resent.
        /// </summary>
        public void Send(string text)
        {
            NetOutgoingMessage outmsg = s_client.CreateMessage();
            byte messageType = 0x04;
            outmsg.Write(messageType);
            outmsg.Write(text);
            s_client.SendMessage(outmsg, NetDeliveryMethod.Unreliable);
            s_client.FlushSendQueue();
        }

        /// <summary>
        /// Writes the local player's state in the 0x05 layout that GotMessage reads. The current
        /// frame number comes first so receivers can drop older updates. The rotation matrix is
        /// decomposed to a quaternion to save space.
        /// </summary>
        public void SendPosition()
        {
            if (GetPlayer() == null)
                return;

            Player player = GetPlayer();
            // The position of each player should be sent regularly
            NetOutgoingMessage outmsg = s_client.CreateMessage();
            byte messageType = 0x05;
            outmsg.Write(messageType);
            // 4 bytes: int frameNumber
            outmsg.Write(frameCounter);
            // 1 byte:  playerIndex
            outmsg.Write(playerIndex);
            // 4 bytes: position.x
            // 4 bytes: position.y
            // 4 bytes: position.z
            outmsg.Write(player.pos.X);
            outmsg.Write(player.pos.Y);
            outmsg.Write(player.pos.Z);

            // 1 byte : currentCubeIndex
            outmsg.Write((byte)player.currentCubeIndex);

            // 4 bytes: currentRotation.x
            // 4 bytes: currentRotation.y
            // 4 bytes: currentRotation.z
            // 4 bytes: currentRotation.w
            Quaternion rot;
            Vector3 scale;
            Vector3 trans;
            player.currentRotation.Decompose(out scale, out rot, out trans);
            outmsg.Write(rot.X);
            outmsg.Write(rot.Y);
            outmsg.Write(rot.Z);
            outmsg.Write(rot.W);

            // 4 bytes: leftrightRot
            // 4 bytes: updownRot
            outmsg.Write(player.leftrightRot);
            outmsg.Write(player.updownRot);

            // 1 byte: health, 0 while dead
            outmsg.Write((byte)Math.Max(0, player.health));

            // Positions are sent every frame, so a lost packet is simply replaced by the next one.
            s_client.SendMessage(outmsg, NetDeliveryMethod.Unreliable);

            s_client.FlushSendQueue();
        }

        /// <summary>
        /// Reinterprets the float's bits as an int without converting the value; for example, 1.0f
        /// becomes 1065353216, the IEEE 754 bit pattern 0x3F800000. The two shared buffers are
        /// reused between calls.
        /// </summary>
        public int CastToInt(float value)
        {
            _floatcast[0] = value;
            Buffer.BlockCopy(_floatcast, 0, _intcast, 0, 4);
            return _intcast[0];
        }

        /// <summary>
        /// The reverse of CastToInt: the int's four bytes are read back as a float.
        /// </summary>
        public float CastFromInt(int value)
        {
            _intcast[0] = value;
            Buffer.BlockCopy(_intcast, 0, _floatcast, 0, 4);
            return _floatcast[0];
        }

        /// <summary>
        /// Until the server assigns a slot, this sends the name with message 0x00 reliably every
        /// frame. After that, it sends the position every frame instead.
        /// </summary>
        public void UpdateNetwork()
        {
            if (isConnected == false)
            {
                // Attempt identifying player.

                // 0x00 is the resquest for an index id discovery.
                NetOutgoingMessage outmsg = s_client.CreateMessage();
                byte messageType = 0x00;
                outmsg.Write(messageType);
                outmsg.Write(playerName);

                s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                s_client.FlushSendQueue();

                return;
            }

            // Send position data
            SendPosition();
        }

        /// <summary>
        /// Sets a 1024x640 window. The depth format includes 8 stencil bits because DrawCube counts
        /// nested room faces in the stencil buffer.
        /// </summary>
        protected override void Initialize()
        {
            graphics.PreferredBackBufferWidth = 1024;
            graphics.PreferredBackBufferHeight = 640;
            graphics.PreferredDepthStencilFormat = DepthFormat.Depth24Stencil8;
            graphics.IsFullScreen = false;
            graphics.ApplyChanges();
            Window.Title = "hypercube";

            base.Initialize();
        }

        /// <summary>
        /// Returns null while no slot has been assigned or while the assigned slot is empty. Almost
        /// every gameplay method checks this first and does nothing when it is null.
        /// </summary>
        public Player GetPlayer()
        {
            if (playerIndex < 0 || playerIndex >= GLOBALS.MAX_PLAYERS)
                return null;
            return players[playerIndex];
        }
        /// <summary>
        /// Returns the gun at gunIndex after a range check.
        /// </summary>
        public Gun GetGun()
        {
            if (gunIndex < 0 || gunIndex > GLOBALS.MAX_GUNS)
                return null;
            return guns[gunIndex];
        }

        /// <summary>
        /// Loads textures, sounds and meshes, sets up the camera and the helper geometry, wires the
        /// eight rooms together and configures the guns. GotMessage handlers that use cubes, guns
        /// or sounds need this to have run.
        /// </summary>
        protected override void LoadContent()
        {
            spriteBatch = new SpriteBatch(GraphicsDevice);
            device = graphics.GraphicsDevice;

            effect = Content.Load<Effect>("effects");
            tileTex = Content.Load<Texture2D>("tiletex");
            gunTex = Content.Load<Texture2D>("guntex");
            playerTex = Content.Load<Texture2D>("playertex");
            medpackTex = Content.Load<Texture2D>("medpacktex");

            particleTex = Content.Load<Texture2D>("particletex");
            crosshairTex = Content.Load<Texture2D>("crosshair");
            overlayTex = Content.Load<Texture2D>("overlay");
            msgFont = Content.Load<SpriteFont>("msgfont");
            soundGunFired = Content.Load<SoundEffect>("shotgun_fire");
            soundPain = Content.Load<SoundEffect>("pain1");
            soundDeath = Content.Load<SoundEffect>("death1");
            soundMedikitSmall = Content.Load<SoundEffect>("sound_medikit_small");
            soundMedikitLarge = Content.Load<SoundEffect>("sound_medikit_large");
            soundHeartBeatTemp = Content.Load<SoundEffect>("sound_heart_beat");
            // The heartbeat is played through an instance so Update can set its volume and pause
            // it.
            soundHeartBeat = soundHeartBeatTemp.CreateInstance();
            soundWeaponPickUp = Content.Load<SoundEffect>("sound_weapon_pickup");
            soundExplosion = Content.Load<SoundEffect>("sound_explosion");

            Model model;

            model = Content.Load<Model>("gunModel");
            gunMesh = new ModelMesh(model);
            model = Content.Load<Model>("gunarmmodel");
            gunArmMesh = new ModelMesh(model);
            model = Content.Load<Model>("playerModel");
            playerMesh = new ModelMesh(model);
            model = Content.Load<Model>("playerheadModel");
            playerHeadMesh = new ModelMesh(model);
            model = Content.Load<Model>("medpack");
            medpackMesh = new ModelMesh(model);

            flashModel = Content.Load<Model>("flashparticle");
            trailModel = Content.Load<Model>("trailparticle");
            splashModel = Content.Load<Model>("splashparticle");
            bulletModel = Content.Load<Model>("bulletparticle");
            explosionModel = Content.Load<Model>("explosionparticle");

            // SetUpCamera reads the viewport's aspect ratio, so it needs the device assigned just
            // above.
            SetUpCamera();
            UpdateViewMatrix();

            Viewport viewport = device.Viewport;
            // Centring the mouse before capturing originalMouseState makes the first frame's look
            // delta zero.
            Mouse.SetPosition(viewport.Width / 2, device.Viewport.Height / 2);
            originalMouseState = Mouse.GetState();
            oldMouseState = Mouse.GetState();
            SetUpVertices();
            SetUpIndices();

            // The order must match the adjacentCubes arrays below, so that index i means the same
            // face in both.
            dirs = new Vector3[6];
            dirs[0] = Vector3.Left;
            dirs[1] = Vector3.Right;
            dirs[3] = Vector3.Down;
            dirs[2] = Vector3.Up;
            dirs[4] = Vector3.Forward;
            dirs[5] = Vector3.Backward;

            // Each CubeInfo gives the neighbour's index, the face direction, and the rotation
            // applied when crossing that face. Each room touches six of the other seven; the pairs
            // 0 and 7, 1 and 2, 3 and 4, and 5 and 6 are never adjacent, as in the eight cells of
            // a tesseract. Room 0 reaches rooms 1 to 6 without rotation, and room 7 reaches them
            // from the opposite side.
            cubes = new Cube[8];
            cubes[0] = new Cube(Color.LightGray);
            cubes[0].adjacentCubes = new CubeInfo[6];
            cubes[0].adjacentCubes[0] = new CubeInfo(1, Vector3.Left, Matrix.Identity);
            cubes[0].adjacentCubes[1] = new CubeInfo(2, Vector3.Right, Matrix.Identity);
            cubes[0].adjacentCubes[2] = new CubeInfo(4, Vector3.Up, Matrix.Identity);
            cubes[0].adjacentCubes[3] = new CubeInfo(3, Vector3.Down, Matrix.Identity);
            cubes[0].adjacentCubes[4] = new CubeInfo(5, Vector3.Forward, Matrix.Identity);
            cubes[0].adjacentCubes[5] = new CubeInfo(6, Vector3.Backward, Matrix.Identity);

            cubes[1] = new Cube(Color.DarkRed);
            cubes[1].adjacentCubes = new CubeInfo[6];
            // Leaving room 1 through its left face enters room 7 turned by half a turn about Z.
            // Crossing code multiplies this rotation in front of the current one.
            cubes[1].adjacentCubes[0] = new CubeInfo(7, Vector3.Left, Matrix.CreateRotationZ((float)Math.PI));
            cubes[1].adjacentCubes[1] = new CubeInfo(0, Vector3.Right, Matrix.Identity);
            cubes[1].adjacentCubes[2] = new CubeInfo(4, Vector3.Up, Matrix.CreateRotationZ((float)Math.PI / 2.0f));
            cubes[1].adjacentCubes[3] = new CubeInfo(3, Vector3.Down, Matrix.CreateRotationZ((float)-Math.PI / 2.0f));
            cubes[1].adjacentCubes[4] = new CubeInfo(5, Vector3.Forward, Matrix.CreateRotationY((float)Math.PI / 2.0f));
            cubes[1].adjacentCubes[5] = new CubeInfo(6, Vector3.Backward, Matrix.CreateRotationY((float)-Math.PI / 2.0f));

            cubes[2] = new Cube(Color.DarkCyan);
            cubes[2].adjacentCubes = new CubeInfo[6];
            cubes[2].adjacentCubes[0] = new CubeInfo(0, Vector3.Left, Matrix.Identity);
            cubes[2].adjacentCubes[1] = new CubeInfo(7, Vector3.Right, Matrix.CreateRotationZ((float)-Math.PI));
            cubes[2].adjacentCubes[2] = new CubeInfo(4, Vector3.Up, Matrix.CreateRotationZ((float)-Math.PI / 2.0f));
            cubes[2].adjacentCubes[3] = new CubeInfo(3, Vector3.Down, Matrix.CreateRotationZ((float)Math.PI / 2.0f));
            cubes[2].adjacentCubes[4] = new CubeInfo(5, Vector3.Forward, Matrix.CreateRotationY((float)-Math.PI / 2.0f));
            cubes[2].adjacentCubes[5] = new CubeInfo(6, Vector3.Backward, Matrix.CreateRotationY((float)Math.PI / 2.0f));

            cubes[3] = new Cube(Color.DarkGreen);
            cubes[3].adjacentCubes = new CubeInfo[6];
            cubes[3].adjacentCubes[0] = new CubeInfo(1, Vector3.Left, Matrix.CreateRotationZ((float)Math.PI / 2.0f));
            cubes[3].adjacentCubes[1] = new CubeInfo(2, Vector3.Right, Matrix.CreateRotationZ((float)-Math.PI / 2.0f));
            cubes[3].adjacentCubes[2] = new CubeInfo(0, Vector3.Up, Matrix.Identity);
            cubes[3].adjacentCubes[3] = new CubeInfo(7, Vector3.Down, Matrix.Identity);
            cubes[3].adjacentCubes[4] = new CubeInfo(5, Vector3.Forward, Matrix.CreateRotationX((float)-Math.PI / 2.0f));
            cubes[3].adjacentCubes[5] = new CubeInfo(6, Vector3.Backward, Matrix.CreateRotationX((float)Math.PI / 2.0f));

            cubes[4] = new Cube(Color.DarkMagenta);
            cubes[4].adjacentCubes = new CubeInfo[6];
            cubes[4].adjacentCubes[0] = new CubeInfo(1, Vector3.Left, Matrix.CreateRotationZ((float)-Math.PI / 2.0f));
            cubes[4].adjacentCubes[1] = new CubeInfo(2, Vector3.Right, Matrix.CreateRotationZ((float)Math.PI / 2.0f));
            cubes[4].adjacentCubes[2] = new CubeInfo(7, Vector3.Up, Matrix.Identity);
            cubes[4].adjacentCubes[3] = new CubeInfo(0, Vector3.Down, Matrix.Identity);
            cubes[4].adjacentCubes[4] = new CubeInfo(5, Vector3.Forward, Matrix.CreateRotationX((float)Math.PI / 2.0f));
            cubes[4].adjacentCubes[5] = new CubeInfo(6, Vector3.Backward, Matrix.CreateRotationX((float)-Math.PI / 2.0f));

            cubes[5] = new Cube(Color.DarkBlue);
            cubes[5].adjacentCubes = new CubeInfo[6];
            cubes[5].adjacentCubes[0] = new CubeInfo(1, Vector3.Left, Matrix.CreateRotationY((float)-Math.PI / 2.0f));
            cubes[5].adjacentCubes[1] = new CubeInfo(2, Vector3.Right, Matrix.CreateRotationY((float)Math.PI / 2.0f));
            cubes[5].adjacentCubes[2] = new CubeInfo(4, Vector3.Up, Matrix.CreateRotationX((float)-Math.PI / 2.0f));
            cubes[5].adjacentCubes[3] = new CubeInfo(3, Vector3.Down, Matrix.CreateRotationX((float)Math.PI / 2.0f));
            cubes[5].adjacentCubes[4] = new CubeInfo(7, Vector3.Forward, Matrix.CreateRotationX((float)-Math.PI));
            cubes[5].adjacentCubes[5] = new CubeInfo(0, Vector3.Backward, Matrix.Identity);

            cubes[6] = new Cube(Color.DarkGoldenrod);
            cubes[6].adjacentCubes = new CubeInfo[6];
            cubes[6].adjacentCubes[0] = new CubeInfo(1, Vector3.Left, Matrix.CreateRotationY((float)Math.PI / 2.0f));
            cubes[6].adjacentCubes[1] = new CubeInfo(2, Vector3.Right, Matrix.CreateRotationY((float)-Math.PI / 2.0f));
            cubes[6].adjacentCubes[2] = new CubeInfo(4, Vector3.Up, Matrix.CreateRotationX((float)Math.PI / 2.0f));
            cubes[6].adjacentCubes[3] = new CubeInfo(3, Vector3.Down, Matrix.CreateRotationX((float)-Math.PI / 2.0f));
            cubes[6].adjacentCubes[4] = new CubeInfo(0, Vector3.Forward, Matrix.Identity);
            cubes[6].adjacentCubes[5] = new CubeInfo(7, Vector3.Backward, Matrix.CreateRotationX((float)Math.PI));

            cubes[7] = new Cube(Color.DimGray);
            cubes[7].adjacentCubes = new CubeInfo[6];
            cubes[7].adjacentCubes[0] = new CubeInfo(1, Vector3.Left, Matrix.CreateRotationZ((float)-Math.PI));
            cubes[7].adjacentCubes[1] = new CubeInfo(2, Vector3.Right, Matrix.CreateRotationZ((float)Math.PI));
            cubes[7].adjacentCubes[2] = new CubeInfo(3, Vector3.Up, Matrix.Identity);
            cubes[7].adjacentCubes[3] = new CubeInfo(4, Vector3.Down, Matrix.Identity);
            cubes[7].adjacentCubes[4] = new CubeInfo(5, Vector3.Forward, Matrix.CreateRotationX((float)-Math.PI));
            cubes[7].adjacentCubes[5] = new CubeInfo(6, Vector3.Backward, Matrix.CreateRotationX((float)Math.PI));

            // On first load the player slot usually is not assigned yet, so this is skipped and
            // CreatePlayer and ResurrectPlayer set the room and rotation later.
            Player p = GetPlayer();
            if (p != null)
            {
                p.currentRotation = Matrix.Identity;
                p.currentCubeIndex = 0;
            }

            // Marks gun 0 as owned by default on the static default list used for players.
            Player.defaultOwnedGuns[0] = true;

            // Every slot gets a Gun object, so guns[i] is never null after this loop. Slots 0 to 6
            // are configured below, and any slot beyond 6 keeps Gun's defaults. Slot numbers are
            // shared with item types 0 to 6 and with number keys 1 to 7.
            guns = new Gun[GLOBALS.MAX_GUNS];
            for (int i = 0; i < GLOBALS.MAX_GUNS; ++i)
            {
                Gun gun = new Gun();
                guns[i] = gun;
                if (i == 3)
                {
                    gun.gunTex = Content.Load<Texture2D>("guntex");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_sniper");
                    gun.name = "Sniper Laser";
                    gun.fireRate = 60;
                    gun.SetDamage(120, 80, 70);
                    gun.particleSetup.lifetime = 60;
                    // The sniper trail uses Particle.TrailUpdate, and its 60 frame lifetime keeps
                    // the beam visible about a second at 60 frames per second.
                    gun.particleSetup.updateFunction = new updateDel(Particle.TrailUpdate);
                    gun.particleSetup.model = trailModel;
                    gun.instantHit = true;
                }
                else if (i == 1)
                {
                    gun.gunTex = Content.Load<Texture2D>("guntex_nailgun");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_nailgun");
                    gun.name = "nailgun";
                    gun.fireRate = 8;
                    gun.SetDamage(20, 15, 5);
                    gun.animationGunRecoil = .5f;
                    // With repeat fire, ProcessInput fires on every frame the button is held, and
                    // the 8 frame fire rate limits this to at most one shot per 8 frames.
                    gun.hasRepeatFire = true;
                    gun.particleSetup.lifetime = 20;
                    gun.particleSetup.scaleX = .2f;
                    gun.particleSetup.scaleY = .2f;
                    // A negative growth rate of scale divided by lifetime shrinks the trail's
                    // width to zero just as it expires: -0.2 / 20 = -0.01 per update.
                    gun.particleSetup.scaleXVel = -gun.particleSetup.scaleX / gun.particleSetup.lifetime;
                    gun.particleSetup.scaleYVel = -gun.particleSetup.scaleY / gun.particleSetup.lifetime;
                    gun.particleSetup.model = trailModel;
                    gun.instantHit = true;
                }
                else if (i == 2)
                {
                    gun.gunTex = Content.Load<Texture2D>("guntex_shotgun");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_shotgun");
                    gun.name = "shotgun";
                    gun.fireRate = 30;
                    // Nine pellets per shot. The spread is added to each direction component, up
                    // to plus or minus 0.1 after the direction is normalized.
                    gun.bulletsPerShot = 9;
                    gun.bulletSpread = 0.1f;
                    gun.SetDamage(12, 7, 2);
                    gun.particleSetup.lifetime = 20;
                    gun.particleSetup.scaleX = .2f;
                    gun.particleSetup.scaleY = .2f;
                    gun.particleSetup.scaleXVel = -gun.particleSetup.scaleX / gun.particleSetup.lifetime;
                    gun.particleSetup.scaleYVel = -gun.particleSetup.scaleY / gun.particleSetup.lifetime;
                    gun.particleSetup.model = trailModel;
                    gun.instantHit = true;
                }
                else if (i == 0)
                {
                    gun.name = "Laser pistol";
                    gun.gunTex = Content.Load<Texture2D>("guntex_revolver");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_revolver");
                    gun.fireRate = 8;
                    gun.SetDamage(20, 12, 5);
                    gun.animationGunRecoil = .5f;
                    gun.hasRepeatFire = false;
                    gun.particleSetup.lifetime = 40;
                    gun.particleSetup.scaleX = .5f;
                    gun.particleSetup.scaleY = .5f;
                    gun.particleSetup.model = trailModel;
                    gun.instantHit = true;
                }
                else if (i == 6)
                {
                    gun.name = "Rocket Launcher";
                    gun.gunTex = Content.Load<Texture2D>("guntex_rocketlauncher");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_rocket_launcher");
                    gun.fireRate = 45;
                    gun.animationGunRecoil = .5f;
                    gun.hasRepeatFire = false;
                    gun.particleSetup.lifetime = 100;
                    gun.particleSetup.scaleX = 1.0f;
                    gun.particleSetup.scaleY = 1.0f;
                    gun.particleSetup.model = bulletModel;
                    // Projectile guns send a bullet instead of tracing a ray. Their hits are found
                    // frame by frame in UpdateBullets, and their area damage in AreaEffect.
                    gun.instantHit = false;
                    gun.bulletSpeed = 5;
                    gun.bulletAreaDamage = true;
                    gun.bulletAreaDamageRadius = 100f;
                }
                else if (i == 5)
                {
                    gun.name = "Grenade Launcher";
                    gun.gunTex = Content.Load<Texture2D>("guntex_grenade_launcher");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_grenade_launcher");
                    gun.fireRate = 30;
                    gun.SetDamage(15, 6, 2);
                    gun.animationGunRecoil = .5f;
                    gun.hasRepeatFire = false;
                    gun.particleSetup.lifetime = 100;
                    gun.particleSetup.scaleX = 1.0f;
                    gun.particleSetup.scaleY = 1.0f;
                    gun.particleSetup.model = bulletModel;
                    gun.instantHit = false;
                    gun.bulletSpeed = 10;
                    // The initial upward velocity and the per-step gravity are handed to each
                    // bullet by CreateNewBullet.
                    gun.bulletGravityVelocity = new Vector3(0, 2.5f, 0);
                    gun.bulletGravity = new Vector3(0, -0.2f, 0);
                    gun.bulletAreaDamage = true;
                    gun.bulletAreaDamageRadius = 60f;
                    // The peak area damage at the explosion centre; AreaEffect scales it by the
                    // squared closeness to the centre.
                    gun.damageArea = 100;
                }
                else if (i == 4)
                {
                    gun.name = "Laser Crossbow";
                    gun.gunTex = Content.Load<Texture2D>("guntex_laser_crossbow");
                    gun.soundGunFired = Content.Load<SoundEffect>("sound_laser_crossbow");
                    gun.fireRate = 20;
                    gun.SetDamage(65, 50, 40);
                    gun.animationGunRecoil = .5f;
                    gun.hasRepeatFire = false;
                    gun.particleSetup.lifetime = 100;
                    gun.particleSetup.scaleX = 1;
                    gun.particleSetup.scaleY = 1;
                    gun.particleSetup.model = bulletModel;
                    gun.instantHit = false;
                    gun.bulletSpeed = 20;
                    gun.bulletGravityVelocity = new Vector3(0, 0.25f, 0);
                    gun.bulletGravity = new Vector3(0, -0.02f, 0);
                }
            }
            gunIndex = 0;

            bullets = new List<Bullet>(100);

            // The frame rate display is a game component, so base.Update and base.Draw drive it.
            FrameRateCounter frc = new FrameRateCounter(this);
            frc.spriteBatch = new SpriteBatch(GraphicsDevice);
            frc.spriteFont = Content.Load<SpriteFont>("msgfont");
            Components.Add(frc);
        }

        protected override void UnloadContent()
        {
        }

        /// <summary>
        /// Builds the 24 corners of the edit cursor cube, four per face with translucent black
        /// color, and the portal quad sized to a whole room. The extra -1 factors flip one in-plane
        /// axis on the opposite face of each pair, so both faces of an axis keep the same winding
        /// seen from outside.
        /// </summary>
        void SetUpVertices()
        {
            cubeVerts = new VertexPositionColor[24];
            float halfSize = Cube.halfSize * 1f;


            cubeVerts[0].Position = new Vector3(1 * halfSize, halfSize * 1, -halfSize);
            cubeVerts[1].Position = new Vector3(1 * halfSize, -halfSize * 1, -halfSize);
            cubeVerts[2].Position = new Vector3(1 * halfSize, -halfSize * 1, halfSize);
            cubeVerts[3].Position = new Vector3(1 * halfSize, halfSize * 1, halfSize);

            cubeVerts[4].Position = new Vector3(-1 * halfSize, halfSize * -1, -halfSize);
            cubeVerts[5].Position = new Vector3(-1 * halfSize, -halfSize * -1, -halfSize);
            cubeVerts[6].Position = new Vector3(-1 * halfSize, -halfSize * -1, halfSize);
            cubeVerts[7].Position = new Vector3(-1 * halfSize, halfSize * -1, halfSize);

            cubeVerts[8].Position = new Vector3(halfSize * 1 * -1, 1 * halfSize, -halfSize);
            cubeVerts[9].Position = new Vector3(-halfSize * 1 * -1, 1 * halfSize, -halfSize);
            cubeVerts[10].Position = new Vector3(-halfSize * 1 * -1, 1 * halfSize, halfSize);
            cubeVerts[11].Position = new Vector3(halfSize * 1 * -1, 1 * halfSize, halfSize);

            cubeVerts[12].Position = new Vector3(halfSize * -1 * -1, -1 * halfSize, -halfSize);
            cubeVerts[13].Position = new Vector3(-halfSize * -1 * -1, -1 * halfSize, -halfSize);
            cubeVerts[14].Position = new Vector3(-halfSize * -1 * -1, -1 * halfSize, halfSize);
            cubeVerts[15].Position = new Vector3(halfSize * -1 * -1, -1 * halfSize, halfSize);

            cubeVerts[16].Position = new Vector3(halfSize * 1, -halfSize, 1 * halfSize);
            cubeVerts[17].Position = new Vector3(-halfSize * 1, -halfSize, 1 * halfSize);
            cubeVerts[18].Position = new Vector3(-halfSize * 1, halfSize, 1 * halfSize);
            cubeVerts[19].Position = new Vector3(halfSize * 1, halfSize, 1 * halfSize);

            cubeVerts[20].Position = new Vector3(halfSize * -1, -halfSize, -1 * halfSize);
            cubeVerts[21].Position = new Vector3(-halfSize * -1, -halfSize, -1 * halfSize);
            cubeVerts[22].Position = new Vector3(-halfSize * -1, halfSize, -1 * halfSize);
            cubeVerts[23].Position = new Vector3(halfSize * -1, halfSize, -1 * halfSize);

            for (int i = 0; i < 6; i++)
            {
                cubeVerts[i * 4 + 0].Color = new Color(0f, 0, 0f, 0.5f);
                cubeVerts[i * 4 + 1].Color = new Color(0f, 0, 0f, 0.5f);
                cubeVerts[i * 4 + 2].Color = new Color(0f, 0, 0f, 0.5f);
                cubeVerts[i * 4 + 3].Color = new Color(0f, 0, 0f, 0.5f);
            }

            // FACE PLANE

            halfSize = Cube.numTiles * Cube.halfSize * 1f;
            faceVerts = new VertexPositionColor[4];

            faceVerts[0].Position = new Vector3(1 * halfSize, -halfSize * 1, -halfSize);
            faceVerts[1].Position = new Vector3(1 * halfSize, halfSize * 1, -halfSize);
            faceVerts[2].Position = new Vector3(1 * halfSize, halfSize * 1, halfSize);
            faceVerts[3].Position = new Vector3(1 * halfSize, -halfSize * 1, halfSize);

            // With additive blending, a color of zero leaves the picture unchanged, so the quad
            // only writes to the stencil buffer.
            faceVerts[0].Color = new Color(0, 0, 0, 0);
            faceVerts[1].Color = new Color(0, 0, 0, 0);
            faceVerts[2].Color = new Color(0, 0, 0, 0);
            faceVerts[3].Color = new Color(0, 0, 0, 0);
        }

        /// <summary>
        /// Each four-corner face becomes two triangles using corners (0,1,3) and (1,2,3). The
        /// portal quad uses the same pattern.
        /// </summary>
        void SetUpIndices()
        {
            cubeIndices = new int[36];
            int k = 0;
            for (int i = 0; i < 6; i++)
            {
                cubeIndices[i * 6] = k + 0;
                cubeIndices[i * 6 + 1] = k + 1;
                cubeIndices[i * 6 + 2] = k + 3;
                cubeIndices[i * 6 + 3] = k + 1;
                cubeIndices[i * 6 + 4] = k + 2;
                cubeIndices[i * 6 + 5] = k + 3;
                k += 4;
            }

            faceIndices = new int[6];
            faceIndices[0] = 0;
            faceIndices[1] = 1;
            faceIndices[2] = 3;
            faceIndices[3] = 1;
            faceIndices[4] = 2;
            faceIndices[5] = 3;
        }

        /// <summary>
        /// Creates the projection with a 60 degree vertical field of view and near and far planes
        /// at 1 and 1280. The initial view looks down -Z from the origin, and UpdateViewMatrix
        /// replaces it as soon as a player exists.
        /// </summary>
        void SetUpCamera()
        {
            viewMatrix = Matrix.CreateLookAt(new Vector3(0, 0, 0), Vector3.Forward, Vector3.Up);
            projectionMatrix = Matrix.CreatePerspectiveFieldOfView(
                MathHelper.Pi / 3.0f, device.Viewport.AspectRatio, 1f, 1280f);
            frustum = new BoundingFrustum(viewMatrix * projectionMatrix);
        }

        /// <summary>
        /// Steps one frame in a fixed order: frame clock, resurrection, input, gravity and jumping,
        /// movement, collision against the current room and any neighbour the body reaches into,
        /// view, bullets, particles, then network. Sending last means the position sent is the one
        /// after collision.
        /// </summary>
        protected override void Update(GameTime gameTime)
        {
            frameCounter++;
            if (playerIsDead == true)
            {
                if (frameCounter - playerDeadTime > GLOBALS.PLAYER_RESURRECT_TIME)
                {
                    ResurrectPlayer();
                }
            }
            if (GamePad.GetState(PlayerIndex.One).Buttons.Back == ButtonState.Pressed)
                Exit();

            // Frame time in seconds; input rotation and movement are scaled by it.
            float timer = (float)gameTime.ElapsedGameTime.TotalMilliseconds / 1000.0f;

            ProcessInput(timer);

            if (GetPlayer() != null)
            {
                Player player = GetPlayer();
                // Health above 100 drains one point each time more than a second has passed. The
                // timer is reset to zero rather than reduced, so time beyond the second is
                // dropped; 150 health therefore takes a little over 50 seconds to reach 100.
                if ( player.health > 100 )
                {
                    elapsedTime += gameTime.ElapsedGameTime;
                    if (elapsedTime > TimeSpan.FromSeconds(1))
                    {
                        elapsedTime = TimeSpan.Zero;
                        // health per second > 100:
                        player.health -= 1;
                    }
                }
                if (player.health < GLOBALS.SOUND_HEART_BEAT_LIMIT)
                {
                    // Volume rises as health falls. At GLOBALS.SOUND_HEART_BEAT_LOWEST the volume
                    // is 1; at 35 points above it, the volume is 0; in between it changes
                    // linearly, clamped to the range 0 to 1.
                    float f = (player.health - GLOBALS.SOUND_HEART_BEAT_LOWEST) / 35.0f;
                    soundHeartBeat.Volume = Math.Min(Math.Max(1.0f - f, 0.0f), 1.0f);
                    soundHeartBeat.Play();
                }
                else
                {
                    soundHeartBeat.Pause();
                }
                if (isGravity)
                {
                    // Gravity is added only while the vertical velocity is still above
                    // GLOBALS.TERMINAL_VELOCITY. The leftover jump velocity is lowered the same
                    // way, so it tracks how much of the jump's upward speed remains.
                    if (players[playerIndex].GetVelocity().Y > GLOBALS.TERMINAL_VELOCITY)
                    {
                        players[playerIndex].vel.Y += GLOBALS.PLAYER_GRAVITY;
                        if (players[playerIndex].temp_jumpVelocity > 0)
                        {
                            players[playerIndex].temp_jumpVelocity += GLOBALS.PLAYER_GRAVITY;
                        }
                    }
                }
                else
                {
                    // With gravity off, X and Y velocity are cleared each frame so the player only
                    // moves by input; Z velocity is kept.
                    players[playerIndex].vel.X = 0;
                    players[playerIndex].vel.Y = 0;
                }
                // A jump starts only from the ground. Releasing Space while rising subtracts the
                // remaining jump velocity from vel.Y, so short presses give lower jumps.
                if (isJumping && players[playerIndex].GetIsOnGround())
                {
                    players[playerIndex].vel.Y = GLOBALS.JUMP_VELOCITY;
                    players[playerIndex].temp_jumpVelocity = GLOBALS.JUMP_VELOCITY;
                }
                else if (!isJumping && players[playerIndex].temp_jumpVelocity > 0)
                {
                    players[playerIndex].vel.Y -= players[playerIndex].temp_jumpVelocity;
                    players[playerIndex].temp_jumpVelocity = 0;
                }

                // The ground flag is cleared after moving; Collide sets it again if the player
                // lands on a tile during this frame.
                players[playerIndex].pos += players[playerIndex].GetVelocity();
                players[playerIndex].SetIsOnGround(false);
            }
            if (isCollisions && GetPlayer() != null)
            {
                // Collide Right,Left,Up,Down,Forward,Back

                PhysicsBox box = players[playerIndex];

                // First the player is collided against the tiles of its own room, without any
                // shift.
                Collide(box, Vector3.Zero, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);

                Vector3 shift = new Vector3(0, 0, 0);
                // Rooms span minus to plus numTiles times halfSize on each axis. Where the box
                // reaches past a face, it is also collided against the neighbour beyond that face.
                // Positive Z maps to Vector3.Backward because XNA's forward is -Z. At most one
                // face per axis is checked.
                if (box.pos.X + box.ext.X > Cube.numTiles * Cube.halfSize)
                {
                    shift = Vector3.Right;
                    Collide(box, shift, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);
                }
                else if (box.pos.X - box.ext.X < -Cube.numTiles * Cube.halfSize)
                {
                    shift = Vector3.Left;
                    Collide(box, shift, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);
                }
                if (box.pos.Y + box.ext.Y > Cube.numTiles * Cube.halfSize)
                {
                    shift = Vector3.Up;
                    Collide(box, shift, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);
                }
                else if (box.pos.Y - box.ext.Y < -Cube.numTiles * Cube.halfSize)
                {
                    shift = Vector3.Down;
                    Collide(box, shift, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);
                }
                if (box.pos.Z + box.ext.Z > Cube.numTiles * Cube.halfSize)
                {
                    shift = Vector3.Backward;
                    Collide(box, shift, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);
                }
                else if (box.pos.Z - box.ext.Z < -Cube.numTiles * Cube.halfSize)
                {
                    shift = Vector3.Forward;
                    Collide(box, shift, players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation);
                }
            }
            // The view is rebuilt after collision so the camera follows the corrected position.
            UpdateViewMatrix();
            UpdateBullets();
            UpdateParticles();

            overlayIntensity -= 0.05f;

            // Runs the game components, which include the frame rate counter.
            base.Update(gameTime);

            UpdateNetwork();
        }

        /// <summary>
        /// Updates every particle in every room and removes those whose life has run out. The inner
        /// loop walks backwards so removing an entry does not skip the next one.
        /// </summary>
        void UpdateParticles()
        {
            for (int i = 0; i < cubes.Length; i++)
            {
                if (cubes[i].particles.Count > 0)
                {
                    for (int j = cubes[i].particles.Count - 1; j >= 0; j--)
                    {
                        cubes[i].particles[j].Update();

                        if (cubes[i].particles[j].life <= 0)
                        {
                            cubes[i].particles.Remove(cubes[i].particles[j]);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Plays the explosion sound and adds a 30 frame explosion particle in the bullet's room,
        /// scaled on all axes to the gun's area damage radius. The bullet's gun index must be
        /// valid.
        /// </summary>
        public void DoExplosionParticleEffect(Bullet b)
        {
            soundExplosion.Play();

            Particle particle = new Particle(b.cubeIndex, b.rotationMatrix, explosionModel, Particle.TrailUpdate);
            particle.pos = b.pos;
            particle.dir = Vector3.Forward;
            particle.SetLifeTime(30);
            particle.scale.X = guns[b.gunIndex].bulletAreaDamageRadius;
            particle.scale.Y = particle.scale.X;
            particle.scale.Z = particle.scale.X;

            cubes[b.cubeIndex].particles.Add(particle);
        }

        /// <summary>
        /// Advances every bullet and traces from its old position, one bullet speed ahead, across
        /// rooms for players and tiles. A hit removes the bullet: explosive bullets fired by the
        /// local player send 0x11 and explode locally, and other hits report damage if they are the
        /// local player's own and leave a splash. Every bullet, removed or not, then has its
        /// position, room and trail particle moved to where the trace ended.
        /// </summary>
        void UpdateBullets()
        {
            for (int i = bullets.Count - 1; i >= 0; i--)
            {
                Bullet bullet = bullets[i];
                bullet.Update();

                Vector3 dir = bullet.pos - bullet.oldPos;
                dir.Normalize();
                Ray r = new Ray(bullet.oldPos, dir);
                float bulletTraceDist = bullet.speed;
                float shortestDist = bulletTraceDist;
                float scaleZ = 0.0f;
                int collidingPlayerIndex = -1;
                Vector3 collidingTilePos = Vector3.Zero;
                int cubeIndex = bullet.cubeIndex;
                Matrix rotationMatrix = bullet.rotationMatrix;
                // The trail particle's life is refreshed to 5 on every step, so UpdateParticles
                // removes it only after the bullet stops refreshing it.
                bullet.particle.life = 5;

                // scaleZ is passed as the running total distance of this trace. It starts at 0 and
                // ends as the length covered, which becomes the trail's length.
                if (RaytracePlayersAcrossCubes(ref r, bulletTraceDist, ref shortestDist, ref scaleZ, bullet.playerIndex,
                    ref collidingPlayerIndex, ref collidingTilePos, ref cubeIndex, ref rotationMatrix, false, null) == true)
                {
                    // Removing inside the loop is allowed because the loop runs backwards and
                    // removes only the current bullet.
                    bullets.Remove(bullet);
                    // Only the shooter's client announces the explosion; other clients replay it
                    // when 0x11 arrives.
                    if (bullet.doAreaDamage == true && bullet.playerIndex == playerIndex)
                    {

                        // messageType = 0x11 : bullets in the level message
                        // 1 byte: player index
                        // 1 byte: gun index
                        // 4 byte: position.x
                        // 4 byte: position.y
                        // 4 byte: position.z
                        // 1 byte: current cube index
                        // 4 byte: rotation matrix quat.x
                        // 4 byte: rotation matrix quat.y
                        // 4 byte: rotation matrix quat.z
                        // 4 byte: rotation matrix quat.w

                        NetOutgoingMessage outmsg = s_client.CreateMessage();
                        byte messageType = 0x11;
                        outmsg.Write(messageType);

                        outmsg.Write((byte)bullet.playerIndex);
                        outmsg.Write((byte)bullet.gunIndex);
                        outmsg.Write(bullet.pos.X);
                        outmsg.Write(bullet.pos.Y);
                        outmsg.Write(bullet.pos.Z);
                        outmsg.Write((byte)bullet.cubeIndex);
                        Quaternion rot;
                        Vector3 scale;
                        Vector3 trans;
                        bullet.rotationMatrix.Decompose(out scale, out rot, out trans);
                        outmsg.Write(rot.X);
                        outmsg.Write(rot.Y);
                        outmsg.Write(rot.Z);
                        outmsg.Write(rot.W);

                        s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                        s_client.FlushSendQueue();

                        DoExplosionParticleEffect(bullet);
                        AreaEffectAcrossCubes(bullet, guns[bullet.gunIndex].bulletAreaDamageRadius);
                    }
                    else
                    {
                        // A player hit replaces the tile centre with the player's centre, so the
                        // splash direction below is worked out against the player's body.
                        if (collidingPlayerIndex > -1 && collidingPlayerIndex < GLOBALS.MAX_PLAYERS && players[collidingPlayerIndex] != null)
                        {
                            collidingTilePos = players[collidingPlayerIndex].pos;

                            if (bullet.playerIndex == playerIndex)
                            {
                                // A damage of 10 is used only if the bullet's gun index is out of
                                // range. Otherwise the gun sets the damage from the distance the
                                // bullet has travelled.
                                int damage = 10;
                                Gun gun = null;
                                if (bullet.gunIndex >= 0 && bullet.gunIndex < GLOBALS.MAX_GUNS)
                                {
                                    gun = guns[bullet.gunIndex];
                                }

                                if (gun != null)
                                {
                                    damage = gun.GetDamage(bullet.totalDistanceTraveled);
                                }

                                // Player damage message
                                // messageType = 0x06 : player damage
                                // 1 byte: playerIndex of player that caused this damage
                                // 1 byte: bool if the player fired his gun
                                // 1 byte: bool if a player was hit
                                // 1 bytes: playerIndex of player that is hit
                                // 1 byte: damageAmount the player suffered

                                NetOutgoingMessage outmsg = s_client.CreateMessage();
                                byte messageType = 0x06;
                                outmsg.Write(messageType);
                                outmsg.Write((byte)bullet.playerIndex);
                                // The fired flag is false because the shot itself was already
                                // announced when it was fired; the hit flag is true so the target
                                // and amount bytes follow.
                                outmsg.Write(false);
                                outmsg.Write(true);
                                outmsg.Write((byte)collidingPlayerIndex);
                                outmsg.Write((byte)damage);

                                s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                                s_client.FlushSendQueue();
                            }
                        }

                        // The splash faces along the dominant axis of the offset from the stop
                        // point to the centre of what was hit, pointing back toward the shooter's
                        // side. On ties, later checks win, so Z beats Y and Y beats X. For
                        // example, centre (0,0,0) and stop (4,1,-2) give diff (-4,-1,2); X
                        // dominates and is negative, so the direction is (1,0,0).
                        Vector3 stopPos = r.Position + r.Direction * shortestDist;
                        Vector3 diff = new Vector3(collidingTilePos.X - stopPos.X, collidingTilePos.Y - stopPos.Y, collidingTilePos.Z - stopPos.Z);
                        Vector3 stopDir = new Vector3(0, 0, 0);
                        if (Math.Abs(diff.X) >= Math.Abs(diff.Y) && Math.Abs(diff.X) >= Math.Abs(diff.Z))
                        {
                            if (diff.X > 0)
                            {
                                stopDir = new Vector3(-1, 0, 0);
                            }
                            else
                            {
                                stopDir = new Vector3(1, 0, 0);
                            }
                        }
                        if (Math.Abs(diff.Y) >= Math.Abs(diff.X) && Math.Abs(diff.Y) >= Math.Abs(diff.Z))
                        {
                            if (diff.Y > 0)
                            {
                                // The small Z part keeps a vertical direction from being exactly
                                // parallel to Vector3.Up. DrawParticles passes both to
                                // Matrix.CreateWorld, and a parallel pair there would give a zero
                                // cross product.
                                stopDir = new Vector3(0, -1, 0.0001f);
                            }
                            else
                            {
                                stopDir = new Vector3(0, 1, 0.0001f);
                            }
                        }
                        if (Math.Abs(diff.Z) >= Math.Abs(diff.X) && Math.Abs(diff.Z) >= Math.Abs(diff.Y))
                        {
                            if (diff.Z > 0)
                            {
                                stopDir = new Vector3(0, 0, -1);
                            }
                            else
                            {
                                stopDir = new Vector3(0, 0, 1);
                            }
                        }

                        // Crashed into a cube
                        Particle particle = new Particle(cubeIndex, rotationMatrix, splashModel, Particle.TrailUpdate);
                        particle.dir = stopDir;
                        particle.pos = stopPos;
                        particle.SetLifeTime(30);
                        particle.scale.X = 1;
                        particle.scale.Y = 1;
                        particle.scale.Z = 1;
                        particle.scaleVel.X = 0.5f;
                        particle.scaleVel.Y = 0.5f;
                        particle.scaleVel.Z = 0.5f;
                        cubes[cubeIndex].particles.Add(particle);
                    }
                }
                else
                {
                    // A bullet that hits nothing is dropped once it passes its maximum distance; a
                    // maximum of 0 means no limit.
                    if (bullet.maxDistance != 0 && bullet.totalDistanceTraveled > bullet.maxDistance)
                    {
                        bullets.Remove(bullet);
                    }
                }
                // The trace's ray has been moved into whichever room it ended in, so the bullet
                // takes that room's index and rotation along with the new position.
                bullet.pos = r.Position + r.Direction * shortestDist;
                bullet.cubeIndex = cubeIndex;
                bullet.rotationMatrix = rotationMatrix;
                bullet.particle.pos = bullet.pos;
                bullet.particle.dir = -dir;
                bullet.particle.scale.Z = scaleZ;

                // Particles are stored per room, so a trail that crossed a face is moved to the
                // new room's list and given that room's rotation.
                if (cubeIndex != bullet.particle.cubeIndex)
                {
                    cubes[bullet.particle.cubeIndex].particles.Remove(bullet.particle);
                    bullet.particle.cubeIndex = cubeIndex;
                    cubes[bullet.particle.cubeIndex].particles.Add(bullet.particle);
                    bullet.particle.rotation = rotationMatrix;
                }
            }
        }

        /// <summary>
        /// Plays the fire sound of the gun that the given player currently holds, after checking
        /// the player and gun slots. The sound is not positioned in space.
        /// </summary>
        private void PlayerFiredGun(byte player_index)
        {
            if (player_index >= 0 && player_index < GLOBALS.MAX_PLAYERS &&
                players[player_index] != null)
            {
                Player player = players[player_index];

                if (player.currentGun >= 0 && player.currentGun < GLOBALS.MAX_GUNS && guns[player.currentGun] != null)
                {
                    Gun gun = guns[player.currentGun];
                    if (gun.soundGunFired != null)
                    {
                        gun.soundGunFired.Play();
                    }
                }
            }
        }

        /// <summary>
        /// Fires the current gun if it is ready, not switching, and past its fire delay. It always
        /// adds a muzzle flash. For instant-hit guns, it traces one ray per pellet, sends each
        /// trace as 0x10, and then sends either one miss message or one damage message per player
        /// hit. For projectile guns, it creates a local bullet and sends its start ray as 0x10.
        /// </summary>
        void ShootAtPlayers()
        {
            if (GetGun() == null)
                return;

            if (gunState != GunState.GUN_STATE_READY)
                return;

            Gun gun = GetGun();
            if (gun == null)
                return;

            // For example, with a fire rate of 8 and the last shot at frame 100, the next shot is
            // possible from frame 108.
            int timeDiff = frameCounter - playerLastShot;
            if (timeDiff < gunWaitTillWeCanFire)
            {
                return;
            }

            playerLastShot = frameCounter;
            gunWaitTillWeCanFire = gun.fireRate;
            animationGunRecoil = gun.animationGunRecoil;

            if (gun.soundGunFired != null)
                gun.soundGunFired.Play();

            // add a flash particle
            Particle flashParticle = new Particle(players[playerIndex].currentCubeIndex, players[playerIndex].currentRotation, flashModel, Particle.FlashUpdate);

            // The view matrix's third column is the camera's backward axis in world space;
            // negating it gives the direction the crosshair points.
            Vector3 forward = new Vector3(viewMatrix.M13, viewMatrix.M23, viewMatrix.M33) * -1;

            // The muzzle sits 6 units along local X, turned by pitch and then yaw, around a point
            // 8 units above the player's position, the same height the camera uses.
            Matrix worldMatrix =
                Matrix.CreateTranslation(new Vector3(6, 0, 0)) *
                (Matrix.CreateRotationX(players[playerIndex].updownRot) * Matrix.CreateRotationY(players[playerIndex].leftrightRot)) *
                Matrix.CreateTranslation(players[playerIndex].pos + new Vector3(0, 8, 0));
            flashParticle.pos = Vector3.Transform(Vector3.Zero, worldMatrix);
            flashParticle.dir = forward;
            flashParticle.SetLifeTime(10);
            cubes[flashParticle.cubeIndex].particles.Add(flashParticle);

            Vector3 gunForward = forward;
            int shootingPlayerIndex = -1;
            int gunDamageIndex = 0;
            for (int i = 0; i < GLOBALS.MAX_PLAYERS; ++i)
            {
                _damage_to_players[i] = 0;
            }

            if (gun.instantHit == true)
            {
                for (int t = 0; t < gun.bulletsPerShot; ++t)
                {
                    // Each pellet starts from the aim direction, normalized, and gets a random
                    // offset of up to plus or minus bulletSpread on each component.
                    // ShootRayAtPlayers normalizes the result again.
                    if (gun.bulletSpread > 0)
                    {
                        forward = gunForward;
                        forward.Normalize();
                        forward.X += 2 * gun.bulletSpread * ((float)rnd.NextDouble() - 0.5f);
                        forward.Y += 2 * gun.bulletSpread * ((float)rnd.NextDouble() - 0.5f);
                        forward.Z += 2 * gun.bulletSpread * ((float)rnd.NextDouble() - 0.5f);
                    }
                    float shotTraceDist;
                    Ray shotRay;
                    shootingPlayerIndex = ShootRayAtPlayers(forward, out shotTraceDist, out shotRay, GetGun());

                    int damageHit = gun.GetDamage(shotTraceDist);

                    Output("totalDist: " + shotTraceDist);
                    // Self-hits are ignored, and damage for several pellets on the same target
                    // adds up.
                    if ((shootingPlayerIndex != -1) && (shootingPlayerIndex != playerIndex) && players[shootingPlayerIndex] != null)
                    {
                        _damage_to_players[shootingPlayerIndex] += damageHit;
                        gunDamageIndex++;
                        Output(frameCounter + ": Shoot at: " + players[shootingPlayerIndex].name + " for damage: " + damageHit);
                    }

                    // send trace for display
                    NetOutgoingMessage outmsg = s_client.CreateMessage();
                    byte messageType = 0x10;
                    outmsg.Write(messageType);
                    outmsg.Write(playerIndex);
                    outmsg.Write((byte)gunIndex);
                    outmsg.Write(shotRay.Position.X);
                    outmsg.Write(shotRay.Position.Y);
                    outmsg.Write(shotRay.Position.Z);
                    outmsg.Write(shotRay.Direction.X);
                    outmsg.Write(shotRay.Direction.Y);
                    outmsg.Write(shotRay.Direction.Z);
                    outmsg.Write(shotTraceDist);
                    // Pellet traces are only queued inside the loop; the single flush after the
                    // loop sends them together.
                    s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                }
                s_client.FlushSendQueue();

                // send damage inflicted messages

                bool shootingSilent = false;

                if (gunDamageIndex > 0)
                {
                    shootingSilent = true;
                }

                if (shootingSilent == false)
                {
                    // Player damage message
                    // messageType = 0x06 : player damage
                    // 1 byte: playerIndex of player that caused this damage
                    // 1 byte: bool if the player fired his gun
                    // 1 byte: bool if a player was hit
                    // 1 bytes: playerIndex of player that is hit
                    // 1 byte: damageAmount the player suffered

                    NetOutgoingMessage outmsg = s_client.CreateMessage();
                    byte messageType = 0x06;
                    outmsg.Write(messageType);
                    outmsg.Write(playerIndex);
                    outmsg.Write(true);
                    outmsg.Write(shootingSilent);
                    s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                    s_client.FlushSendQueue();
                }
                else
                {
                    // One message per damaged player carries the summed damage. For example, 4 of
                    // 9 shotgun pellets hitting player 2 for 7 each give one message with 28.
                    for (int i = 0; i < GLOBALS.MAX_PLAYERS; ++i)
                    {
                        if (_damage_to_players[i] != 0)
                        {
                            // Player damage message
                            // messageType = 0x06 : player damage
                            // 1 byte: playerIndex of player that caused this damage
                            // 1 byte: bool if the player fired his gun
                            // 1 byte: bool if a player was hit
                            // 1 bytes: playerIndex of player that is hit
                            // 1 byte: damageAmount the player suffered

                            NetOutgoingMessage outmsg = s_client.CreateMessage();
                            byte messageType = 0x06;
                            outmsg.Write(messageType);
                            outmsg.Write(playerIndex);
                            outmsg.Write(true);
                            outmsg.Write(shootingSilent);
                            outmsg.Write((byte)i);
                            outmsg.Write((byte)_damage_to_players[i]);
                            s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                            s_client.FlushSendQueue();
                        }
                    }
                }
            }
            else
            {
                Ray gunRay = new Ray();
                // ShootBullet creates the local bullet and returns, through gunRay, the muzzle ray
                // that other clients need to replay it.
                ShootBullet(forward, GetGun(), ref gunRay);
                //Send bullet message
                NetOutgoingMessage outmsg = s_client.CreateMessage();
                byte messageType = 0x10;
                outmsg.Write(messageType);
                outmsg.Write(playerIndex);
                outmsg.Write((byte)gunIndex);
                outmsg.Write(gunRay.Position.X);
                outmsg.Write(gunRay.Position.Y);
                outmsg.Write(gunRay.Position.Z);
                outmsg.Write(gunRay.Direction.X);
                outmsg.Write(gunRay.Direction.Y);
                outmsg.Write(gunRay.Direction.Z);

                // Total distance:
                float dist = 0;
                outmsg.Write(dist);
                s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                s_client.FlushSendQueue();
            }
        }

        /// <summary>
        /// Starts switching to an owned gun and tells the server. Requesting the gun already
        /// current, an index out of range, or a gun not owned does nothing. The comparison is with
        /// gunIndex, so repeating a request for a pending gun restarts nothing but sends the
        /// message again.
        /// </summary>
        void EquipWeapon(int gun_index)
        {
            if (gun_index == gunIndex)
            {
                return;
            }
            if (gun_index < 0 || gun_index >= GLOBALS.MAX_GUNS)
                return;

            if (GetPlayer() == null)
                return;

            if (!(GetPlayer().ownedGuns[gun_index]))
                return;

            nextGunIndex = gun_index;
            gunState = GunState.GUN_STATE_SWITCHING_GUNS;

            if (animationGunSwitchingStart == 0)
            {
                animationGunSwitchingStart = frameCounter;
            }

            // The 30 frame length replaces the field's initial 12 for every switch.
            animationGunSwitchingLength = 30;

            // 0x0f message : Player equip message:
            // 1 byte: messageType : 0x0f
            // 1 byte: player index
            // 1 byte: gun index

            NetOutgoingMessage outmsg = s_client.CreateMessage();
            outmsg.Write((byte)0x0f);
            outmsg.Write(playerIndex);
            outmsg.Write((byte)gun_index);
            s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
            s_client.FlushSendQueue();
        }

        /// <summary>
        /// Finds the nearest hit along a ray inside one room, first against tiles and then against
        /// every other player standing in that room. shortestDist carries the best distance in and
        /// out, and a negative value means no limit. On return, collidingPlayerIndex is -1 for a
        /// tile hit or for a miss, and the return value tells them apart.
        /// </summary>
        bool RaytracePlayers(Ray ray, ref float shortestDist, int shootingPlayerIndex,
            ref int collidingPlayerIndex, ref Vector3 collidingTilePos, int cubeIndex, Matrix rotationMatrix)
        {
            BoundingBox box = new BoundingBox();
            collidingPlayerIndex = -1;
            collidingTilePos = Vector3.Zero;
            bool result = false;

            if (RaytraceTiles(ray, ref shortestDist, ref collidingTilePos, cubeIndex, rotationMatrix))
            {
                result = true;
            }

            for (int i = 0; i < GLOBALS.MAX_PLAYERS; i++)
            {
                if (players[i] != null)
                {
                    if (i != shootingPlayerIndex && players[i].currentCubeIndex == cubeIndex)
                    {
                        // Brings the player's stored position into the ray's frame: the player's
                        // own rotation is undone, then the room rotation the ray is using is
                        // applied.
                        Matrix m = Matrix.Invert(players[i].currentRotation) * rotationMatrix;
                        Vector3 pos = Vector3.Transform(players[i].pos, m);
                        Vector3 ext = Vector3.Transform(players[i].ext, m);
                        // Rotation can flip the signs of the extents, so they are made positive
                        // again before building the box.
                        ext.X = Math.Abs(ext.X);
                        ext.Y = Math.Abs(ext.Y);
                        ext.Z = Math.Abs(ext.Z);
                        box = new BoundingBox(pos - ext, pos + ext);
                        float? distance = box.Intersects(ray);
                        // Players win ties with tiles, because players use <= here while tiles use
                        // a strict < below.
                        if (distance != null && (distance <= shortestDist || shortestDist < 0))
                        {
                            shortestDist = distance.Value;
                            collidingPlayerIndex = i;
                            result = true;
                        }
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Tests the ray against every solid tile of a room, one box per tile, and keeps the
        /// nearest hit within shortestDist, where a negative value means no limit. Tile (i,j,k) has
        /// its centre at i*size + halfSize on each axis, minus the room's half extent, which
        /// centres the room on the origin. The centre is then rotated into the ray's frame. Room
        /// rotations are built from quarter and half turns, so each tile stays an axis-aligned box
        /// after rotation.
        /// </summary>
        bool RaytraceTiles(Ray ray, ref float shortestDist, ref Vector3 collidingTilePos, int cubeIndex, Matrix rotationMatrix)
        {
            Vector3 halfSizes = new Vector3(Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles);
            bool result = false;
            BoundingBox box = new BoundingBox();
            for (int i = 0; i < Cube.numTiles; i++)
            {
                for (int j = 0; j < Cube.numTiles; j++)
                {
                    for (int k = 0; k < Cube.numTiles; k++)
                    {
                        if (cubes[cubeIndex].tiles[i, j, k] != 0)
                        {
                            Vector3 pos = new Vector3(i * Cube.size + Cube.halfSize, j * Cube.size + Cube.halfSize, k * Cube.size + Cube.halfSize);
                            pos -= halfSizes;
                            pos = Vector3.Transform(pos, rotationMatrix);
                            box = new BoundingBox(new Vector3(pos.X - Cube.halfSize, pos.Y - Cube.halfSize, pos.Z - Cube.halfSize), new Vector3(pos.X + Cube.halfSize, pos.Y + Cube.halfSize, pos.Z + Cube.halfSize));
                            float? distance = box.Intersects(ray);
                            if (distance != null && (distance < shortestDist || shortestDist < 0))
                            {
                                shortestDist = distance.Value;
                                collidingTilePos = pos;
                                result = true;
                            }
                        }
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Walks a ray through rooms until it hits a tile or uses up maxDist. The budget in each
        /// room is maxDist minus totalDist. On a hit, totalDist gains the hit distance and
        /// shortestDist holds the distance from the ray's entry point in the final room. Otherwise
        /// FindNextCube moves the ray to the face it leaves by, totalDist gains that length, and
        /// the neighbour's rotation and index are swapped in before recursing. Callers that start
        /// totalDist at -1 get one extra unit of budget.
        /// </summary>
        bool RaytraceTilesAcrossCubes(ref Ray ray, float maxDist, ref float shortestDist, ref float totalDist, ref Vector3 collidingTilePos, ref int cubeIndex, ref Matrix rotationMatrix)
        {
            shortestDist = maxDist - totalDist;
            if (RaytraceTiles(ray, ref shortestDist, ref collidingTilePos, cubeIndex, rotationMatrix))
            {
                totalDist += shortestDist;
                return true;
            }
            else
            {
                shortestDist = maxDist - totalDist;
                int nextCubeDir = -1;
                if (FindNextCube(ref ray, ref shortestDist, ref nextCubeDir, rotationMatrix))
                {
                    totalDist += shortestDist;
                    if (totalDist >= maxDist)
                    {
                        return false;
                    }
                    // The neighbour's rotation goes in front of the current one, matching how
                    // AddToCameraPosition composes rotations when a player crosses a face.
                    rotationMatrix = cubes[cubeIndex].adjacentCubes[nextCubeDir].rotation * rotationMatrix;
                    cubeIndex = cubes[cubeIndex].adjacentCubes[nextCubeDir].index;
                    if (RaytraceTilesAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, ref collidingTilePos, ref cubeIndex, ref rotationMatrix) == true)
                    {
                        return true;
                    }
                }
                else
                {
                    // FindNextCube found no face within the budget, so the rest of the budget is
                    // counted and the walk ends.
                    totalDist += shortestDist;
                    return false;
                }
                return false;
            }
        }


        /// <summary>
        /// Adds a beam of the given length from the given position along the given direction to the
        /// room's particle list. A non-null setup overrides lifetime, width and shrink rate; the
        /// trail model is used regardless of the setup.
        /// </summary>
        void AddTrailParticle(int cubeIndex, Matrix rotationMatrix, Vector3 position, Vector3 direction, float length, ParticleSetup particle_setup)
        {
            Particle p = new Particle(cubeIndex, rotationMatrix, trailModel, Particle.TrailUpdate);
            p.dir = direction;
            p.pos = position;
            p.scale.Z = length;

            if (particle_setup != null)
            {
                p.SetLifeTime(particle_setup.lifetime);
                p.scale.X = particle_setup.scaleX;
                p.scale.Y = particle_setup.scaleY;
                p.scaleVel.X = particle_setup.scaleXVel;
                p.scaleVel.Y = particle_setup.scaleYVel;
            }

            cubes[cubeIndex].particles.Add(p);
        }

        /// <summary>
        /// Like RaytraceTilesAcrossCubes, but also tests players and can lay a trail particle for
        /// each room segment. A hit segment runs from the ray's entry point to the hit. A
        /// pass-through segment runs from where the ray entered the room to the face it leaves by.
        /// A segment that ends without reaching a face uses the remaining budget.
        /// </summary>
        bool RaytracePlayersAcrossCubes(ref Ray ray, float maxDist, ref float shortestDist, ref float totalDist,  int shootingPlayerIndex,
            ref int collidingPlayerIndex, ref Vector3 collidingTilePos,
            ref int cubeIndex, ref Matrix rotationMatrix, bool makeParticle, ParticleSetup particle_setup)
        {
            shortestDist = maxDist - totalDist;

            if (RaytracePlayers(ray, ref shortestDist, shootingPlayerIndex, ref collidingPlayerIndex, ref collidingTilePos, cubeIndex, rotationMatrix))
            {
                // hit
                totalDist += shortestDist;
                if (makeParticle == true)
                {
                    float scaleZ = shortestDist;
                    AddTrailParticle(cubeIndex, rotationMatrix, ray.Position, ray.Direction, scaleZ, particle_setup);
                }
                return true;
            }
            else
            {
                // miss
                shortestDist = maxDist - totalDist;
                int nextCubeDir = -1;
                // FindNextCube moves ray to the exit face, so the entry point is saved for drawing
                // this room's segment.
                Ray startRay = ray;
                if (FindNextCube(ref ray, ref shortestDist, ref nextCubeDir, rotationMatrix))
                {
                    if (makeParticle == true)
                    {
                        float scaleZ = shortestDist;
                        // A ray that starts on a face would give a zero-length segment here, and
                        // that segment is skipped.
                        if (scaleZ > 0.0f)
                        {
                            AddTrailParticle(cubeIndex, rotationMatrix, startRay.Position, startRay.Direction, scaleZ, particle_setup);
                        }
                    }
                    totalDist += shortestDist;
                    if (totalDist >= maxDist)
                    {
                        return false;
                    }
                    rotationMatrix = cubes[cubeIndex].adjacentCubes[nextCubeDir].rotation * rotationMatrix;
                    cubeIndex = cubes[cubeIndex].adjacentCubes[nextCubeDir].index;
                    if (RaytracePlayersAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, playerIndex, ref collidingPlayerIndex, ref collidingTilePos,
                       ref cubeIndex, ref rotationMatrix, makeParticle, particle_setup) == true)
                    {
                        return true;
                    }
                }
                else
                {
                    totalDist += shortestDist;
                    if (makeParticle == true)
                    {
                        float scaleZ = shortestDist;
                        AddTrailParticle(cubeIndex, rotationMatrix, startRay.Position, startRay.Direction, scaleZ, particle_setup);
                    }
                    return false;
                }
                return false;

            }
        }

        /// <summary>
        /// Lays trail particles room by room until maxDist is used up, without testing tiles or
        /// players. This replays a remote shot whose length the shooter already worked out.
        /// </summary>
        void RaytraceShotTrail(ref Ray ray, float maxDist, ref float totalDist, ref int cubeIndex, ref Matrix rotationMatrix, ParticleSetup particle_setup)
        {
            float shortestDist = maxDist - totalDist;
            int nextCubeDir = -1;
            Ray startRay = ray;
            if (FindNextCube(ref ray, ref shortestDist, ref nextCubeDir, rotationMatrix))
            {
                float scaleZ = shortestDist;
                AddTrailParticle(cubeIndex, rotationMatrix, startRay.Position, startRay.Direction, scaleZ, particle_setup);
                totalDist += shortestDist;
                if (totalDist >= maxDist)
                {
                    return;
                }
                rotationMatrix = cubes[cubeIndex].adjacentCubes[nextCubeDir].rotation * rotationMatrix;
                cubeIndex = cubes[cubeIndex].adjacentCubes[nextCubeDir].index;
                RaytraceShotTrail(ref ray, maxDist, ref totalDist, ref cubeIndex, ref rotationMatrix, particle_setup);
            }
            else
            {
                totalDist += shortestDist;
                float scaleZ = shortestDist;
                AddTrailParticle(cubeIndex, rotationMatrix, startRay.Position, startRay.Direction, scaleZ, particle_setup);
            }
        }

        /// <summary>
        /// Finds which of the room's six faces the ray leaves through within shortestDist, where a
        /// negative value means no limit. All rooms share the box from -H to +H, with H = numTiles
        /// * halfSize. On success the ray's position is moved to the opposite face, which is where
        /// it enters the neighbour. nextCubeDir is the face index in the room's own orientation.
        /// </summary>
        bool FindNextCube(ref Ray ray, ref float shortestDist, ref int nextCubeDir, Matrix rotationMatrix)
        {
            Vector3 pos = ray.Position;
            Vector3 dir = Vector3.Zero;
            // XNA's Plane keeps points where dot(normal, p) + d = 0, so normal Left with d = -H is
            // the face x = -H. Leaving there, the ray re-enters at x = +H.
            Plane plane = new Plane(Vector3.Left, -Cube.halfSize * Cube.numTiles);
            float? distance = ray.Intersects(plane);
            // && binds tighter than ||, so any crossing is accepted when no limit is set. The
            // inner test then requires a distance above zero, which keeps a ray sitting on the
            // face it just entered from counting that face again.
            if (distance != null && distance < shortestDist || shortestDist < 0)
            {
                if (distance > 0 && distance != null)
                {
                    shortestDist = distance.Value;
                    dir = Vector3.Left;
                    pos = ray.Position + ray.Direction * distance.Value;
                    pos.X = Cube.numTiles * Cube.halfSize;
                }
            }
            plane = new Plane(Vector3.Right, -Cube.halfSize * Cube.numTiles);
            distance = ray.Intersects(plane);
            if (distance != null && distance < shortestDist || shortestDist < 0)
            {
                if (distance > 0 && distance != null)
                {
                    shortestDist = distance.Value;
                    dir = Vector3.Right;
                    pos = ray.Position + ray.Direction * distance.Value;
                    pos.X = -Cube.numTiles * Cube.halfSize;
                }
            }
            plane = new Plane(Vector3.Down, -Cube.halfSize * Cube.numTiles);
            distance = ray.Intersects(plane);
            if (distance != null && distance < shortestDist || shortestDist < 0)
            {
                if (distance > 0 && distance != null)
                {
                    shortestDist = distance.Value;
                    dir = Vector3.Down;
                    pos = ray.Position + ray.Direction * distance.Value;
                    pos.Y = Cube.numTiles * Cube.halfSize;
                }
            }
            plane = new Plane(Vector3.Up, -Cube.halfSize * Cube.numTiles);
            distance = ray.Intersects(plane);
            if (distance != null && distance < shortestDist || shortestDist < 0)
            {
                if (distance > 0 && distance != null)
                {
                    shortestDist = distance.Value;
                    dir = Vector3.Up;
                    pos = ray.Position + ray.Direction * distance.Value;
                    pos.Y = -Cube.numTiles * Cube.halfSize;
                }
            }
            plane = new Plane(Vector3.Forward, -Cube.halfSize * Cube.numTiles);
            distance = ray.Intersects(plane);
            if (distance != null && distance < shortestDist || shortestDist < 0)
            {
                if (distance > 0 && distance != null)
                {
                    shortestDist = distance.Value;
                    dir = Vector3.Forward;
                    pos = ray.Position + ray.Direction * distance.Value;
                    pos.Z = Cube.numTiles * Cube.halfSize;
                }
            }
            plane = new Plane(Vector3.Backward, -Cube.halfSize * Cube.numTiles);
            distance = ray.Intersects(plane);
            if (distance != null && distance < shortestDist || shortestDist < 0)
            {
                if (distance > 0 && distance != null)
                {
                    shortestDist = distance.Value;
                    dir = Vector3.Backward;
                    pos = ray.Position + ray.Direction * distance.Value;
                    pos.Z = -Cube.numTiles * Cube.halfSize;
                }
            }

            // The exit direction is in the ray's frame. Undoing the room rotation gives the face
            // in the room's own orientation, which dirs then maps to an adjacentCubes index. For
            // example, with identity rotation and a ray going +X, dir is Right and the index is 1.
            if (dir.LengthSquared() > 0)
            {
                dir = Vector3.Transform(dir, Matrix.Invert(rotationMatrix));
                for (int i = 0; i < 6; i++)
                {
                    float result = Vector3.Dot(dirs[i], dir);
                    if (result > 0.9f)
                    {
                        nextCubeDir = i;
                    }
                }
                ray.Position = pos;
                return true;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Traces from the camera up to 1024 units and, on a tile hit, returns the room index
        /// together with the integer coordinates of the empty cell in front of the face that was
        /// hit. It returns -1 with a zero result when nothing is hit or no player exists. It also
        /// moves the edit cursor to that cell.
        /// </summary>
        int GetMouseCube(ref Vector3 result)
        {
            result = new Vector3(0, 0, 0);
            if (GetPlayer() == null)
                return -1;
            Vector3 forward = new Vector3(viewMatrix.M13, viewMatrix.M23, viewMatrix.M33) * -1;
            forward.Normalize();
            Ray ray = new Ray(cameraPosition, forward);
            float shortestDist = -1;
            Vector3 collidingTilePos = Vector3.Zero;
            int cubeIndex = players[playerIndex].currentCubeIndex;
            Matrix rotationMatrix = players[playerIndex].currentRotation;
            float totalDist = -1;
            float maxDist = 1024;

            if (RaytraceTilesAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, ref collidingTilePos, ref cubeIndex, ref rotationMatrix) == true)
            {
                Vector3 halfSizes = new Vector3(Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles);
                Vector3 stopPos = ray.Position + ray.Direction * shortestDist;
                // The dominant axis of the offset from the stop point to the tile centre gives the
                // face that was hit. Unlike the splash code, this direction points into the tile,
                // so subtracting it below steps out into the neighbouring empty cell.
                Vector3 diff = new Vector3(collidingTilePos.X - stopPos.X, collidingTilePos.Y - stopPos.Y, collidingTilePos.Z - stopPos.Z);
                Vector3 stopDir = new Vector3(0, 0, 0);
                if (Math.Abs(diff.X) >= Math.Abs(diff.Y) && Math.Abs(diff.X) >= Math.Abs(diff.Z))
                {
                    if (diff.X > 0)
                    {
                        stopDir = new Vector3(1, 0, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(-1, 0, 0);
                    }
                }
                if (Math.Abs(diff.Y) >= Math.Abs(diff.X) && Math.Abs(diff.Y) >= Math.Abs(diff.Z))
                {
                    if (diff.Y > 0)
                    {
                        stopDir = new Vector3(0, 1, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(0, -1, 0);
                    }
                }
                if (Math.Abs(diff.Z) >= Math.Abs(diff.X) && Math.Abs(diff.Z) >= Math.Abs(diff.Y))
                {
                    if (diff.Z > 0)
                    {
                        stopDir = new Vector3(0, 0, 1);
                    }
                    else
                    {
                        stopDir = new Vector3(0, 0, -1);
                    }
                }

                Vector3 fpos = collidingTilePos - stopDir * Cube.size;
                editCubePos = fpos;
                // Undoing the room rotation and adding the half extents turns the position into
                // the room's own corner-based coordinates, where dividing by the tile size gives
                // the index.
                fpos = Vector3.Transform(fpos, Matrix.Invert(rotationMatrix));
                fpos += halfSizes;
                // Each index is clamped to the range 0 to numTiles - 1. For example, a coordinate
                // of 2.7 tile sizes gives index 2, and a slightly negative one gives 0.
                int x = (int)Math.Min(Math.Max(fpos.X / Cube.size, 0), Cube.numTiles - 1);
                int y = (int)Math.Min(Math.Max(fpos.Y / Cube.size, 0), Cube.numTiles - 1);
                int z = (int)Math.Min(Math.Max(fpos.Z / Cube.size, 0), Cube.numTiles - 1);
                result.X = x;
                result.Y = y;
                result.Z = z;

                return cubeIndex;
            }
            else
            {
                return -1;
            }
        }

        /// <summary>
        /// Fills every tile inside the bounding box of the picked cells with the given type in one
        /// room, then forgets the picks. Fewer than three picks do nothing. For example, picks
        /// (1,0,2), (3,0,2) and (2,1,5) fill x 1 to 3, y 0 to 1 and z 2 to 5, 24 tiles with one
        /// message each.
        /// </summary>
        void CreateAreaBoxes(int cubeIndex, int type)
        {
            if (areaCubePositions.Count < 3)
                return;
            Vector3 min = new Vector3(areaCubePositions[0].X, areaCubePositions[0].Y, areaCubePositions[0].Z);
            Vector3 max = new Vector3(areaCubePositions[0].X, areaCubePositions[0].Y, areaCubePositions[0].Z);
            for (int i = 0; i < areaCubePositions.Count; ++i)
            {
                min.X = Math.Min(min.X, areaCubePositions[i].X);
                min.Y = Math.Min(min.Y, areaCubePositions[i].Y);
                min.Z = Math.Min(min.Z, areaCubePositions[i].Z);
                max.X = Math.Max(max.X, areaCubePositions[i].X);
                max.Y = Math.Max(max.Y, areaCubePositions[i].Y);
                max.Z = Math.Max(max.Z, areaCubePositions[i].Z);
            }

            for (int z = (int)min.Z; z <= max.Z; ++z)
            {
                for (int y = (int)min.Y; y <= max.Y; ++y)
                {
                    for (int x = (int)min.X; x <= max.X; ++x)
                    {
                        // The picks come from GetMouseCube, which clamps every coordinate, so the
                        // loop bounds stay inside the room.
                        UpdateTileMessage(cubeIndex, x, y, z, type);
                    }
                }
            }
            areaCubePositions.Clear();
        }

        /// <summary>
        /// Edits the tile under the crosshair within 256 units. A positive type fills the empty
        /// cell in front of the hit face, and type 0 clears the hit tile itself. The change is
        /// applied locally and sent to the server.
        /// </summary>
        void EditTile(int type)
        {
            if (GetPlayer() == null)
                return;
            Vector3 forward = new Vector3(viewMatrix.M13, viewMatrix.M23, viewMatrix.M33) * -1;
            forward.Normalize();
            Ray ray = new Ray(cameraPosition, forward);
            float shortestDist = -1;
            Vector3 collidingTilePos = Vector3.Zero;
            int cubeIndex = players[playerIndex].currentCubeIndex;
            Matrix rotationMatrix = players[playerIndex].currentRotation;
            float totalDist = -1;
            float maxDist = 256f;
            if (RaytraceTilesAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, ref collidingTilePos, ref cubeIndex, ref rotationMatrix) == true)
            {
                Vector3 halfSizes = new Vector3(Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles);
                Vector3 stopPos = ray.Position + ray.Direction * shortestDist;
                Vector3 diff = new Vector3(collidingTilePos.X - stopPos.X, collidingTilePos.Y - stopPos.Y, collidingTilePos.Z - stopPos.Z);
                Vector3 stopDir = new Vector3(0, 0, 0);
                if (Math.Abs(diff.X) >= Math.Abs(diff.Y) && Math.Abs(diff.X) >= Math.Abs(diff.Z))
                {
                    if (diff.X > 0)
                    {
                        stopDir = new Vector3(1, 0, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(-1, 0, 0);
                    }
                }
                if (Math.Abs(diff.Y) >= Math.Abs(diff.X) && Math.Abs(diff.Y) >= Math.Abs(diff.Z))
                {
                    if (diff.Y > 0)
                    {
                        stopDir = new Vector3(0, 1, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(0, -1, 0);
                    }
                }
                if (Math.Abs(diff.Z) >= Math.Abs(diff.X) && Math.Abs(diff.Z) >= Math.Abs(diff.Y))
                {
                    if (diff.Z > 0)
                    {
                        stopDir = new Vector3(0, 0, 1);
                    }
                    else
                    {
                        stopDir = new Vector3(0, 0, -1);
                    }
                }
                // The step out of the tile is multiplied by 0 when removing, so removal targets
                // the hit tile rather than the cell in front of it.
                Vector3 fpos = collidingTilePos - stopDir * Cube.size * (type > 0 ? 1 : 0);
                editCubePos = fpos;
                fpos = Vector3.Transform(fpos, Matrix.Invert(rotationMatrix));
                fpos += halfSizes;
                int x = (int)Math.Min(Math.Max(fpos.X / Cube.size, 0), Cube.numTiles - 1);
                int y = (int)Math.Min(Math.Max(fpos.Y / Cube.size, 0), Cube.numTiles - 1);
                int z = (int)Math.Min(Math.Max(fpos.Z / Cube.size, 0), Cube.numTiles - 1);

                UpdateTileMessage(cubeIndex, x, y, z, type);
            }
        }

        /// <summary>
        /// Writes the tile locally, rebuilds that room's geometry, and sends the change as 0x0a.
        /// Negative types are stored as 0. The coordinates are not range-checked here, so callers
        /// must clamp them.
        /// </summary>
        void UpdateTileMessage(int cubeIndex, int x, int y, int z, int type)
        {
            cubes[cubeIndex].tiles[x, y, z] = type > 0 ? type : 0;
            cubes[cubeIndex].GenerateGeometry();
            // 1 byte: messageType
            // 1 byte: cube index
            // 1 byte: x location
            // 1 byte: y location
            // 1 byte: z location
            // 1 byte: type location
            NetOutgoingMessage outmsg = s_client.CreateMessage();
            byte messageType = 0x0a;
            outmsg.Write(messageType);
            outmsg.Write((byte)cubeIndex);
            outmsg.Write((byte)x);
            outmsg.Write((byte)y);
            outmsg.Write((byte)z);
            outmsg.Write((byte)type);
            s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
            s_client.FlushSendQueue();
        }

        /// <summary>
        /// Fires one instant ray and returns the player hit, or -1. A first trace from the camera
        /// finds how far away the crosshair's target is. A second trace from the gun, offset 2
        /// right and 6 up, aims at that point, lays trail particles and leaves a splash where it
        /// stops. totalDist returns the second trace's length and shotRay its starting ray, which
        /// ShootAtPlayers sends to other clients.
        /// </summary>
        int ShootRayAtPlayers(Vector3 forward, out float totalDist, out Ray shotRay, Gun gun)
        {
            shotRay = new Ray();
            totalDist = 0.0f;
            if (GetPlayer() == null)
                return -1;
            forward.Normalize();
            Ray ray = new Ray(cameraPosition + forward * 0, forward);
            float shortestDist = -1;
            Vector3 collidingTilePos = Vector3.Zero;
            int shootingPlayerIndex = -1;

            int cubeIndex = players[playerIndex].currentCubeIndex;
            Matrix rotationMatrix = players[playerIndex].currentRotation;
            totalDist = 0;
            float maxDist = 1024;
            RaytracePlayersAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, playerIndex, ref shootingPlayerIndex, ref collidingTilePos, ref cubeIndex, ref rotationMatrix, false, null);

            // Gun pos:
            Vector3 gunLoc = cameraPosition + forward * 0 + forward * totalDist;


            Matrix worldMatrix =
                Matrix.CreateTranslation(new Vector3(2, 0, 0)) *
                (Matrix.CreateRotationX(players[playerIndex].updownRot) *
                Matrix.CreateRotationY(players[playerIndex].leftrightRot)) *
                Matrix.CreateTranslation(players[playerIndex].pos + new Vector3(0, 6, 0));

            Vector3 gunPos = Vector3.Transform(Vector3.Zero, worldMatrix);

            Vector3 gunDir = Vector3.Normalize(gunLoc - gunPos);

            ray = new Ray(gunPos + gunDir * 0, gunDir);

            shortestDist = -1;
            collidingTilePos = Vector3.Zero;
            shootingPlayerIndex = -1;

            cubeIndex = players[playerIndex].currentCubeIndex;
            rotationMatrix = players[playerIndex].currentRotation;
            totalDist = 0;
            maxDist = 1024;
            // The ray is copied before tracing because the trace moves ray into later rooms, and
            // other clients need the muzzle ray.
            shotRay = ray;
            if (RaytracePlayersAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, playerIndex, ref shootingPlayerIndex, ref collidingTilePos, ref cubeIndex, ref rotationMatrix, true, gun.particleSetup) == true)
            {
                if (shootingPlayerIndex > -1)
                {
                    collidingTilePos = players[shootingPlayerIndex].pos;

                }
                Vector3 stopPos = ray.Position + ray.Direction * shortestDist;
                Vector3 diff = new Vector3(collidingTilePos.X - stopPos.X, collidingTilePos.Y - stopPos.Y, collidingTilePos.Z - stopPos.Z);
                Vector3 stopDir = new Vector3(0, 0, 0);
                if (Math.Abs(diff.X) >= Math.Abs(diff.Y) && Math.Abs(diff.X) >= Math.Abs(diff.Z))
                {
                    if (diff.X > 0)
                    {
                        stopDir = new Vector3(-1, 0, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(1, 0, 0);
                    }
                }
                if (Math.Abs(diff.Y) >= Math.Abs(diff.X) && Math.Abs(diff.Y) >= Math.Abs(diff.Z))
                {
                    if (diff.Y > 0)
                    {
                        stopDir = new Vector3(0, -1, 0.0001f);
                    }
                    else
                    {
                        stopDir = new Vector3(0, 1, 0.0001f);
                    }
                }
                if (Math.Abs(diff.Z) >= Math.Abs(diff.X) && Math.Abs(diff.Z) >= Math.Abs(diff.Y))
                {
                    if (diff.Z > 0)
                    {
                        stopDir = new Vector3(0, 0, -1);
                    }
                    else
                    {
                        stopDir = new Vector3(0, 0, 1);
                    }
                }
                // Crashed into a player or tile
                Particle particle = new Particle(cubeIndex, rotationMatrix, splashModel, Particle.TrailUpdate);
                particle.dir = stopDir;
                particle.pos = stopPos;
                particle.SetLifeTime(30);
                particle.scale.X = 1;
                particle.scale.Y = 1;
                particle.scale.Z = 1;
                particle.scaleVel.X = 0.5f;
                particle.scaleVel.Y = 0.5f;
                particle.scaleVel.Z = 0.5f;
                cubes[cubeIndex].particles.Add(particle);

                return shootingPlayerIndex;
            }
            else
            {
                return -1;
            }
        }
        /// <summary>
        /// Creates a bullet and its trail particle in the shooter's room and orientation. Speed,
        /// drop, range and area damage are copied from the gun. The bullet is registered in bullets
        /// and the particle in the room's list, so UpdateBullets and the draw code pick them up.
        /// </summary>
        public Bullet CreateNewBullet(Player player, Gun gun, Ray gunRay)
        {
            Particle flash = new Particle(player.currentCubeIndex, player.currentRotation, gun.particleSetup);
            flash.pos = gunRay.Position;
            flash.dir = gunRay.Direction;
            flash.scale.Z = gun.bulletSpeed;
            Bullet bullet = new Bullet(player.currentCubeIndex, player.currentRotation, flash);

            bullet.pos = gunRay.Position;
            bullet.speed = gun.bulletSpeed;
            bullet.dir = gunRay.Direction;
            bullet.oldPos = bullet.pos;
            bullet.gravityVelocity = gun.bulletGravityVelocity;
            bullet.gravity = gun.bulletGravity;
            bullet.maxDistance = gun.bulletMaxTravelDistance;
            bullet.doAreaDamage = gun.bulletAreaDamage;
            bullets.Add(bullet);
            cubes[flash.cubeIndex].particles.Add(flash);

            return bullet;
        }

        /// <summary>
        /// Spawns another player's projectile from the reported ray. The caller has already checked
        /// the player and gun slots.
        /// </summary>
        void ShootVisualBullet(int player_index, int gun_index, Ray gunRay, float total_dist)
        {
            Bullet bullet = CreateNewBullet(players[player_index], guns[gun_index], gunRay);

            bullet.playerIndex = player_index;
            bullet.gunIndex = gun_index;
        }

        /// <summary>
        /// Aims like ShootRayAtPlayers, from the camera to the crosshair target and then from the
        /// gun toward it, and creates the local bullet on that second ray. gunRay returns that ray;
        /// if there is no player, it keeps the value the caller passed.
        /// </summary>
        void ShootBullet(Vector3 forward, Gun gun, ref Ray gunRay)
        {
            float shootTraceDist = 0.0f;
            if (GetPlayer() == null)
                return;
            forward.Normalize();
            gunRay = new Ray(cameraPosition + forward * 0, forward);
            float shortestDist = -1;
            Vector3 collidingTilePos = Vector3.Zero;
            int shootingPlayerIndex = -1;

            int cubeIndex = players[playerIndex].currentCubeIndex;
            Matrix rotationMatrix = players[playerIndex].currentRotation;
            shootTraceDist = 0;
            float maxDist = 1024;
            RaytracePlayersAcrossCubes(ref gunRay, maxDist, ref shortestDist, ref shootTraceDist, playerIndex, ref shootingPlayerIndex, ref collidingTilePos, ref cubeIndex, ref rotationMatrix, false, null);

            // Gun pos:
            Vector3 gunLoc = cameraPosition + forward * 0 + forward * shootTraceDist;


            Matrix worldMatrix =
                Matrix.CreateTranslation(new Vector3(2, 0, 0)) *
                (Matrix.CreateRotationX(players[playerIndex].updownRot) *
                Matrix.CreateRotationY(players[playerIndex].leftrightRot)) *
                Matrix.CreateTranslation(players[playerIndex].pos + new Vector3(0, 6, 0));

            Vector3 gunPos = Vector3.Transform(Vector3.Zero, worldMatrix);

            Vector3 gunDir = Vector3.Normalize(gunLoc - gunPos);

            gunRay = new Ray(gunPos + gunDir * 0, gunDir);

            Bullet bullet = CreateNewBullet(players[playerIndex], guns[gunIndex], gunRay);
            bullet.playerIndex = playerIndex;
            bullet.gunIndex = gunIndex;
        }
        /// <summary>
        /// Points at the cell in front of the tile under the crosshair. If items in that room lie
        /// within one tile of the cell, each of them is either deleted (with Shift) or moved to its
        /// next type, through server messages. If none is there, a new item of the given type goes
        /// into the first free slot and is announced with 0x0d. With no free slot nothing is
        /// created or sent.
        /// </summary>
        void AddItem(int item_type)
        {
            if (GetPlayer() == null)
                return;
            Vector3 forward = new Vector3(viewMatrix.M13, viewMatrix.M23, viewMatrix.M33) * -1;
            forward.Normalize();
            Ray ray = new Ray(cameraPosition, forward);
            float shortestDist = -1;
            Vector3 collidingTilePos = Vector3.Zero;
            int cubeIndex = players[playerIndex].currentCubeIndex;
            Matrix rotationMatrix = players[playerIndex].currentRotation;
            float totalDist = -1;
            float maxDist = 1024f;
            if (RaytraceTilesAcrossCubes(ref ray, maxDist, ref shortestDist, ref totalDist, ref collidingTilePos, ref cubeIndex, ref rotationMatrix) == true)
            {
                Vector3 stopPos = ray.Position + ray.Direction * shortestDist;
                Vector3 diff = new Vector3(collidingTilePos.X - stopPos.X, collidingTilePos.Y - stopPos.Y, collidingTilePos.Z - stopPos.Z);
                Vector3 stopDir = new Vector3(0, 0, 0);
                if (Math.Abs(diff.X) >= Math.Abs(diff.Y) && Math.Abs(diff.X) >= Math.Abs(diff.Z))
                {
                    if (diff.X > 0)
                    {
                        stopDir = new Vector3(1, 0, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(-1, 0, 0);
                    }
                }
                if (Math.Abs(diff.Y) >= Math.Abs(diff.X) && Math.Abs(diff.Y) >= Math.Abs(diff.Z))
                {
                    if (diff.Y > 0)
                    {
                        stopDir = new Vector3(0, 1, 0);
                    }
                    else
                    {
                        stopDir = new Vector3(0, -1, 0);
                    }
                }
                if (Math.Abs(diff.Z) >= Math.Abs(diff.X) && Math.Abs(diff.Z) >= Math.Abs(diff.Y))
                {
                    if (diff.Z > 0)
                    {
                        stopDir = new Vector3(0, 0, 1);
                    }
                    else
                    {
                        stopDir = new Vector3(0, 0, -1);
                    }
                }
                Vector3 fpos = collidingTilePos - stopDir * Cube.size;
                bool isEmpty = true;
                for (int i = 0; i < GLOBALS.MAX_ITEMS; ++i)
                {
                    if (items[i] != null && items[i].currentCubeIndex == cubeIndex)
                    {
                        // Both positions are brought back into room-local coordinates by undoing
                        // their own rotations, so the distance is measured in one frame.
                        Vector3 fpos2 = Vector3.Transform(fpos, Matrix.Invert(rotationMatrix));
                        Vector3 item_pos = Vector3.Transform(items[i].pos, Matrix.Invert(items[i].currentRotation));

                        float dist = (fpos2 - item_pos).Length();

                        if (dist < Cube.size)
                        {
                            Output("Found an item");
                            isEmpty = false;
                            // oldKeyState still holds the previous frame's keys, because
                            // ProcessInput updates it only after calling this.
                            if (oldKeyState.IsKeyDown(Keys.LeftShift) || oldKeyState.IsKeyDown(Keys.RightShift))
                            {
                                // remove the item:
                                // 1 byte: messageType
                                // 1 byte: item index
                                // 1 byte: item operation
                                // 1 byte: integer parameter

                                NetOutgoingMessage outmsg = s_client.CreateMessage();
                                outmsg.Write((byte)0x0e);
                                outmsg.Write((byte)i);
                                outmsg.Write((byte)3);
                                outmsg.Write((byte)0);
                                s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                                s_client.FlushSendQueue();
                            }
                            else
                            {
                                // Cycles types 0 to 6, then jumps from 7 to 11, then goes 12, 13
                                // and back to 0. For example, 6 becomes 7 and then 11, and 13
                                // becomes 14 % 14 = 0.
                                int nextType = (items[i].type + 1) % 14;
                                if (nextType > 6 && nextType < 11)
                                {
                                    nextType = 11;
                                }
                                NetOutgoingMessage outmsg = s_client.CreateMessage();
                                outmsg.Write((byte)0x0e);
                                outmsg.Write((byte)i);
                                outmsg.Write((byte)2);
                                outmsg.Write((byte)nextType);
                                s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                                s_client.FlushSendQueue();

                            }
                        }
                    }
                }

                if (isEmpty == true)
                {
                    Item item = new Item(fpos.X, fpos.Y, fpos.Z, 6f, 6f);
                    item.type = item_type;
                    item.currentCubeIndex = cubeIndex;
                    item.currentRotation = rotationMatrix;

                    int new_item_index = -1;

                    for (int i = 0; i < GLOBALS.MAX_ITEMS; ++i)
                    {
                        if (items[i] == null)
                        {
                            items[i] = item;
                            new_item_index = i;
                            break;
                        }
                    }

                    if (new_item_index >= 0 && new_item_index < GLOBALS.MAX_ITEMS)
                    {
                        // 0x0d network message : create item message
                        // 1 byte: item index
                        // 1 byte: type
                        // 4 byte: pos.x
                        // 4 byte: pos.y
                        // 4 byte: pos.z
                        // 1 byte: currentCubeIndex
                        // 4 byte: rotation matrix quaternion.x
                        // 4 byte: rotation matrix quaternion.y
                        // 4 byte: rotation matrix quaternion.z
                        // 4 byte: rotation matrix quaternion.w
                        NetOutgoingMessage outmsg = s_client.CreateMessage();
                        outmsg.Write((byte)0x0d);
                        outmsg.Write((byte)new_item_index);
                        outmsg.Write((byte)item_type);
                        outmsg.Write(item.pos.X);
                        outmsg.Write(item.pos.Y);
                        outmsg.Write(item.pos.Z);
                        outmsg.Write((byte)item.currentCubeIndex);

                        Quaternion rot;
                        Vector3 scale;
                        Vector3 trans;
                        item.currentRotation.Decompose(out scale, out rot, out trans);

                        outmsg.Write(rot.X);
                        outmsg.Write(rot.Y);
                        outmsg.Write(rot.Z);
                        outmsg.Write(rot.W);

                        s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                        s_client.FlushSendQueue();
                    }
                }
            }
        }

        /// <summary>
        /// Applies a server tile change after checking the room and all three coordinates; a
        /// negative type is stored as 0.
        /// </summary>
        void UpdateCubes(int cube_index, int x, int y, int z, int type)
        {
            if (cube_index < 0 || cube_index >= cubes.Length ||
                x < 0 || x >= Cube.numTiles ||
                y < 0 || y >= Cube.numTiles ||
                z < 0 || z >= Cube.numTiles)
                return;
            cubes[cube_index].tiles[x, y, z] = type > 0 ? type : 0;
            cubes[cube_index].GenerateGeometry();
        }


        /// <summary>
        /// Reads mouse and keyboard once per Update. While the window is inactive or the player is
        /// dead it returns at once, leaving the previous-state fields untouched, so edge checks
        /// compare against the last live frame.
        /// </summary>
        void ProcessInput(float amount)
        {
            if (!IsActive)
                return;
            if (playerIsDead == true)
                return;
            MouseState currentMouseState = Mouse.GetState();
            // Mouse handling runs only when the state differs from the centred snapshot. A held
            // button also makes it differ, so clicks and repeat fire still register without mouse
            // movement.
            if (currentMouseState != originalMouseState && GetPlayer() != null)
            {
                float xDifference = currentMouseState.X - originalMouseState.X;
                float yDifference = currentMouseState.Y - originalMouseState.Y;
                players[playerIndex].leftrightRot -= rotationSpeed * xDifference * amount;
                players[playerIndex].updownRot -= rotationSpeed * yDifference * amount;
                // Pitch is clamped to plus or minus 88 degrees so the view never reaches straight
                // up or down.
                if (MathHelper.ToDegrees(players[playerIndex].updownRot) > 88)
                {
                    players[playerIndex].updownRot = MathHelper.ToRadians(88);
                }
                else if (MathHelper.ToDegrees(players[playerIndex].updownRot) < -88)
                {
                    players[playerIndex].updownRot = MathHelper.ToRadians(-88);
                }
                Mouse.SetPosition(device.Viewport.Width / 2, device.Viewport.Height / 2);

                if (GetGun() != null)
                {
                    // Single-shot guns fire on the frame the button goes down; repeat-fire guns
                    // try every frame it is held. ShootAtPlayers applies the fire rate in both
                    // cases.
                    if ((GetGun().hasRepeatFire == false && currentMouseState.LeftButton == ButtonState.Pressed &&
                        oldMouseState.LeftButton == ButtonState.Released) ||
                        (GetGun().hasRepeatFire == true && currentMouseState.LeftButton == ButtonState.Pressed))
                    {
                        ShootAtPlayers();
                    }
                }

                if (GLOBALS.CREATIVE_MODE == true)
                {
                    if (currentMouseState.RightButton == ButtonState.Pressed &&
                        oldMouseState.RightButton == ButtonState.Released)
                    {
                        int type = currentTileType;
                        // Holding Shift while right-clicking removes the tile instead of placing
                        // one.
                        if (oldKeyState.IsKeyDown(Keys.LeftShift) || oldKeyState.IsKeyDown(Keys.RightShift))
                        {
                            type = 0;
                        }
                        EditTile(type);
                    }
                }
                // The wheel cycles the tile type through 0, 1 and 2 and wraps in both directions.
                if (currentMouseState.ScrollWheelValue > oldMouseState.ScrollWheelValue)
                {
                    currentTileType = (currentTileType + 1) % 3;
                }
                else if (currentMouseState.ScrollWheelValue < oldMouseState.ScrollWheelValue)
                {
                    currentTileType--;
                    if (currentTileType < 0)
                    {
                        currentTileType = 2;
                    }
                }
            }

            oldMouseState = currentMouseState;

            KeyboardState keyboardState = Keyboard.GetState();
            if (keyboardState.IsKeyDown(Keys.Escape))
            {
                this.Exit();
            }

            if (GLOBALS.CREATIVE_MODE == true)
            {
                if (keyboardState.IsKeyDown(Keys.G) && !oldKeyState.IsKeyDown(Keys.G))
                {
                    // Collisions follow gravity, so turning gravity off also gives free flight
                    // through walls.
                    isGravity = !isGravity;
                    isCollisions = isGravity;
                }
                if (keyboardState.IsKeyDown(Keys.R) && !oldKeyState.IsKeyDown(Keys.R))
                {
                    int hit_cube_index = 0;
                    Vector3 result = Vector3.Zero;
                    // Each R press adds the cell in front of the pointed tile; the third press
                    // fills the box in the room pointed at that time.
                    hit_cube_index = GetMouseCube(ref result);
                    if (hit_cube_index != -1)
                    {
                        int type = 1;
                        if (keyboardState.IsKeyDown(Keys.LeftShift) || keyboardState.IsKeyDown(Keys.RightShift))
                        {
                            type = 0;
                        }
                        areaCubePositions.Add(result);
                        if (areaCubePositions.Count >= 3)
                        {
                            CreateAreaBoxes(hit_cube_index, type);
                        }
                    }
                }
                if (keyboardState.IsKeyDown(Keys.I) && !oldKeyState.IsKeyDown(Keys.I))
                {
                    // Add item round loc
                    AddItem(1);
                }
                // The same P press also reaches the SaveFile check below, so in creative mode it
                // both grants every gun and saves the level.
                if (keyboardState.IsKeyDown(Keys.P) && !oldKeyState.IsKeyDown(Keys.P) && GetPlayer() != null)
                {
                    // All weapons in editing mode
                    for (int i = 0; i < GLOBALS.MAX_GUNS; ++i)
                    {
                        GetPlayer().ownedGuns[i] = true;
                    }
                    EquipWeapon(3);
                }
            }
            if (keyboardState.IsKeyDown(Keys.O) && !oldKeyState.IsKeyDown(Keys.O))
            {
                // Leaving or entering creative mode always restores gravity and collisions.
                GLOBALS.CREATIVE_MODE = !GLOBALS.CREATIVE_MODE;
                isGravity = true;
                isCollisions = true;
            }
            // The else-if chain handles at most one number key per frame. Keys 8 and 9 ask for
            // guns 7 and 8, which EquipWeapon accepts only if they are within MAX_GUNS and owned.
            if (keyboardState.IsKeyDown(Keys.D1) && !oldKeyState.IsKeyDown(Keys.D1))
            {
                EquipWeapon(0);
            }
            else if (keyboardState.IsKeyDown(Keys.D2) && !oldKeyState.IsKeyDown(Keys.D2))
            {
                EquipWeapon(1);
            }
            else if (keyboardState.IsKeyDown(Keys.D3) && !oldKeyState.IsKeyDown(Keys.D3))
            {
                EquipWeapon(2);
            }
            else if (keyboardState.IsKeyDown(Keys.D4) && !oldKeyState.IsKeyDown(Keys.D4))
            {
                EquipWeapon(3);
            }
            else if (keyboardState.IsKeyDown(Keys.D5) && !oldKeyState.IsKeyDown(Keys.D5))
            {
                EquipWeapon(4);
            }
            else if (keyboardState.IsKeyDown(Keys.D6) && !oldKeyState.IsKeyDown(Keys.D6))
            {
                EquipWeapon(5);
            }
            else if (keyboardState.IsKeyDown(Keys.D7) && !oldKeyState.IsKeyDown(Keys.D7))
            {
                EquipWeapon(6);
            }
            else if (keyboardState.IsKeyDown(Keys.D8) && !oldKeyState.IsKeyDown(Keys.D8))
            {
                EquipWeapon(7);
            }
            else if (keyboardState.IsKeyDown(Keys.D9) && !oldKeyState.IsKeyDown(Keys.D9))
            {
                EquipWeapon(8);
            }
            if (keyboardState.IsKeyDown(Keys.P) && !oldKeyState.IsKeyDown(Keys.P))
            {
                SaveFile();
            }
            if (keyboardState.IsKeyDown(Keys.L) && !oldKeyState.IsKeyDown(Keys.L))
            {
                LoadFile();
            }
            // The move vector is in the player's yaw frame; AddToCameraPosition turns it and
            // scales it by moveSpeed. Vertical keys work only in creative mode.
            Vector3 moveVector = new Vector3(0, 0, 0);
            if (keyboardState.IsKeyDown(Keys.Up) || keyboardState.IsKeyDown(Keys.W)) moveVector += Vector3.Forward;
            if (keyboardState.IsKeyDown(Keys.Down) || keyboardState.IsKeyDown(Keys.S)) moveVector += Vector3.Backward;
            if (keyboardState.IsKeyDown(Keys.Right) || keyboardState.IsKeyDown(Keys.D)) moveVector += Vector3.Right;
            if (keyboardState.IsKeyDown(Keys.Left) || keyboardState.IsKeyDown(Keys.A)) moveVector += Vector3.Left;
            if (GLOBALS.CREATIVE_MODE == true)
            {
                if (keyboardState.IsKeyDown(Keys.Q)) moveVector += Vector3.Up;
                if (keyboardState.IsKeyDown(Keys.Z)) moveVector += Vector3.Down;
            }

            AddToCameraPosition(moveVector * amount);
            isJumping = false;
            if (keyboardState.IsKeyDown(Keys.Space))
            {
                isJumping = true;
            }

            if (GetPlayer() != null)
            {
                Player player = GetPlayer();
                // Crouching is changed only when the key state and the crouch state disagree, so
                // SetCrouching runs once per change.
                if (keyboardState.IsKeyDown(Keys.LeftControl) && player.isCrouching == false)
                {
                    player.SetCrouching(true);
                }
                else if( !keyboardState.IsKeyDown(Keys.LeftControl) && player.isCrouching == true)
                {
                    player.SetCrouching(false);
                }
            }

            if (frameCounter == _autoshotFrameCount)
            {
                ScreenShot("..\\..\\..\\..\\..\\..\\screenshots\\autoshots\\auto");
            }
            // Requires F11 to be down in both this frame and the last one, so holding it takes a
            // shot on every frame from the second held frame on.
            if (oldKeyState.IsKeyDown(Keys.F11) && keyboardState.IsKeyDown(Keys.F11))
            {
                ScreenShot("..\\..\\..\\..\\..\\..\\screenshots\\screenshot_");
            }
            oldKeyState = keyboardState;
        }

        /// <summary>
        /// Turns the input by yaw alone, so pitch never changes walking speed, and moves the
        /// player. If the player passes a room face, the player and camera move back by one room
        /// width, numTiles * size, and switch to the neighbour's index and rotation. When several
        /// axes pass at once, only the last checked one, Z before Y before X, is used.
        /// </summary>
        void AddToCameraPosition(Vector3 vectorToAdd)
        {
            if (GetPlayer() == null)
                return;

            Matrix lrm = Matrix.CreateRotationY(players[playerIndex].leftrightRot);
            Vector3 rotatedVector = Vector3.Transform(vectorToAdd, lrm);

            players[playerIndex].pos += moveSpeed * rotatedVector;

            Vector3 shift = new Vector3(0, 0, 0);

            if (players[playerIndex].pos.X > Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Right;
            }
            else if (players[playerIndex].pos.X < -Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Left;
            }
            if (players[playerIndex].pos.Y > Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Up;
            }
            else if (players[playerIndex].pos.Y < -Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Down;
            }
            if (players[playerIndex].pos.Z > Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Backward;
            }
            else if (players[playerIndex].pos.Z < -Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Forward;
            }

            if (shift.LengthSquared() != 0)
            {
                players[playerIndex].pos += shift * -Cube.numTiles * Cube.size;
                cameraPosition += shift * -Cube.numTiles * Cube.size;

                // The crossing direction is expressed in the room's own orientation before dirs
                // maps it to an adjacentCubes index.
                shift = Vector3.Transform(shift, Matrix.Invert(players[playerIndex].currentRotation));
                int nextCubeDir = -1;
                for (int i = 0; i < 6; i++)
                {
                    float result = Vector3.Dot(dirs[i], shift);
                    if (result > 0.9f)
                    {
                        nextCubeDir = i;
                    }
                }
                players[playerIndex].currentRotation = cubes[players[playerIndex].currentCubeIndex].adjacentCubes[nextCubeDir].rotation * players[playerIndex].currentRotation;
                players[playerIndex].currentCubeIndex = cubes[players[playerIndex].currentCubeIndex].adjacentCubes[nextCubeDir].index;
            }
        }

        /// <summary>
        /// Puts the eye 8 units above the player, or 4 when crouching. X and Z follow exactly,
        /// while height eases a quarter of the way each frame; for example, with the camera at 8
        /// and the target at 10, the camera moves to 8.5. The look direction comes from pitch and
        /// then yaw, and the frustum is updated to the new view.
        /// </summary>
        void UpdateViewMatrix()
        {
            if (GetPlayer() == null)
                return;

            Vector3 mod_cam_pos = new Vector3(0, 8, 0);
            if (players[playerIndex].isCrouching == true)
            {
                mod_cam_pos.Y = 4;
            }
            Vector3 pos1 = players[playerIndex].pos + mod_cam_pos;
            cameraPosition.Y += (pos1.Y - cameraPosition.Y) *0.25f;
            cameraPosition.X = pos1.X;
            cameraPosition.Z = pos1.Z;

            Matrix rotationMatrix = Matrix.CreateRotationX(players[playerIndex].updownRot) * Matrix.CreateRotationY(players[playerIndex].leftrightRot);
            Vector3 lookAtOffset = rotationMatrix.Forward;

            viewMatrix = Matrix.CreateLookAt(cameraPosition, cameraPosition + lookAtOffset, Vector3.Up);
            frustum.Matrix = viewMatrix * projectionMatrix;
        }

        /// <summary>
        /// Clears color and stencil, sets the shared effect parameters, and draws the player's room
        /// recursively with neighbours seen through faces. In creative mode it then draws the edit
        /// cursor, after that the gun, and finally the HUD: hit overlay, crosshair, health,
        /// scoreboard and kill feed.
        /// </summary>
        protected override void Draw(GameTime gameTime)
        {
            Matrix rotMatrix = Matrix.Identity;
            int cubeIndex = 0;
            if (GetPlayer() != null)
            {
                rotMatrix = players[playerIndex].currentRotation;
                cubeIndex = players[playerIndex].currentCubeIndex;
            }

            device.Clear(fogClr);
            // The stencil starts at zero everywhere, because DrawCube uses it to count how many
            // room faces each pixel is seen through.
            device.Clear(ClearOptions.Stencil, Color.Black, 0, 0);

            effect.Parameters["xFogColor"].SetValue(fogClr.ToVector4());

            effect.Parameters["xView"].SetValue(viewMatrix);
            effect.Parameters["xProjection"].SetValue(projectionMatrix);
            Matrix worldMatrix = rotMatrix;
            effect.Parameters["xCamPos"].SetValue(cameraPosition);
            effect.Parameters["xCamUp"].SetValue(Vector3.Up);
            effect.Parameters["xCamForward"].SetValue(new Vector3(viewMatrix.M13, viewMatrix.M23, viewMatrix.M33) * -1.0f);
            // The player's room is drawn in its own rotation, with no parent, depth 0 and no entry
            // face.
            DrawCube(cubeIndex, worldMatrix, -1, Matrix.Identity, new Vector3(0, 0, 0), 0);

            if (GLOBALS.CREATIVE_MODE == true)
            {
                RasterizerState rs = new RasterizerState();
                rs.CullMode = CullMode.None;
                rs.FillMode = FillMode.WireFrame;
                device.RasterizerState = rs;
                // The cursor cube is scaled up by a tenth so its wireframe sits just outside the
                // tile faces it marks.
                worldMatrix = Matrix.CreateScale(1.1f) * Matrix.CreateTranslation(editCubePos);
                effect.Parameters["xWorld"].SetValue(worldMatrix);
                effect.CurrentTechnique = effect.Techniques["ColoredNoShading"];
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, cubeVerts, 0, cubeVerts.Length, cubeIndices, 0, cubeIndices.Length / 3, VertexPositionColor.VertexDeclaration);
                }
            }

            // DrawGun turns the depth test off, so the gun is drawn over the world and is never
            // cut by walls.
            DrawGun();
            RasterizerState rasterizerState = new RasterizerState();
            rasterizerState.CullMode = CullMode.CullCounterClockwiseFace;
            rasterizerState.FillMode = FillMode.Solid;
            device.RasterizerState = rasterizerState;

            {
                // The overlay tint goes from black to white as intensity rises, and additive
                // blending makes black leave the picture unchanged.
                Color overlay_color = Color.Lerp(Color.Black, Color.White, overlayIntensity);
                if (overlayIntensity > 0)
                {
                    spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.Additive, SamplerState.PointClamp, null, null);
                    spriteBatch.Draw(overlayTex, new Rectangle(0, 0, graphics.PreferredBackBufferWidth, graphics.PreferredBackBufferHeight), overlay_color);
                    spriteBatch.End();
                }
                spriteBatch.Begin(SpriteSortMode.Immediate, null, SamplerState.PointClamp, null, null);
                // The sprite's point (32,32) is placed at the screen centre.
                spriteBatch.Draw(crosshairTex, new Vector2(graphics.PreferredBackBufferWidth * 0.5f, graphics.PreferredBackBufferHeight * 0.5f), null, Color.White, 0.0f, new Vector2(32.0f, 32.0f), 1.0f, SpriteEffects.None, 0.0f);
                {
                    string playerHealth = "100";
                    if (GetPlayer() != null)
                    {
                        playerHealth = GetPlayer().health.ToString();
                    }

                    spriteBatch.DrawString(msgFont, playerHealth, new Vector2(16.0f, 32.0f), Color.White);

                    string top_names = "";
                    for (int i = 0; i < GLOBALS.MAX_PLAYERS; ++i)
                    {
                        if (players[i] != null)
                        {
                            top_names += players[i].name + ": " + players[i].frags + "\n";
                        }
                    }

                    spriteBatch.DrawString(msgFont, top_names, new Vector2(16.0f, 64.0f), Color.White);

                    // Draw kill message:
                    if (messages.Count > 0)
                    {
                        // Expired messages are collected and removed after drawing, so the list is
                        // not changed while it is being walked and each entry is shown on its last
                        // frame too.
                        List<Message> deadMessages = new List<Message>();

                        string killMessage = "";
                        for (int i = 0; i < messages.Count; ++i)
                        {
                            if ((frameCounter - messages[i].frameCount) > GLOBALS.MESSAGE_DISPLAY_TIME)
                            {
                                deadMessages.Add(messages[i]);
                            }

                            killMessage += messages[i].text + "\n";
                        }

                        spriteBatch.DrawString(msgFont, killMessage, new Vector2(700.0f, 32.0f), Color.White);

                        for (int i = 0; i < deadMessages.Count; ++i)
                        {
                            messages.Remove(deadMessages[i]);
                        }
                    }

                    spriteBatch.End();
                }

                // Draws the game components, including the frame rate counter, after the HUD.
                base.Draw(gameTime);
            }
        }
        /// <summary>
        /// Draws the local player's current gun without a depth test, with recoil and switching
        /// applied. Recoil decays by 0.9 per frame until it falls below 0.05 and then stops; from
        /// 0.5 that takes 22 frames. A switch dips the gun over the first half, swaps gunIndex at
        /// the midpoint, then raises the gun, and marks it ready once the full length has passed.
        /// </summary>
        public void DrawGun()
        {
            if (GetPlayer() == null)
                return;

            Gun gun = GetGun();
            if (gun == null)
                return;

            // Logic to give the gun some recoil:
            if (Math.Abs(animationGunRecoil) > 0.05f)
            {
                animationGunRecoil *= 0.9f;
            }
            else
            {
                animationGunRecoil = 0.0f;
            }

            // Logic to swich guns:
            float extraXRot = animationGunRecoil;
            float extraYRot = 0.0f;
            if (gunState == GunState.GUN_STATE_SWITCHING_GUNS)
            {
                float percent = (float)(frameCounter - animationGunSwitchingStart) / (float)animationGunSwitchingLength;
                float add = 0;
                float valFrom = 0;
                float valTo = -1.5f;
                // Over the first half the dip grows with the square of twice the progress. For
                // example, 6 of 30 frames gives 0.4 squared = 0.16, times -1.5 = -0.24 extra
                // pitch, and +0.12 yaw from the line below.
                if (percent < 0.5f)
                {
                    percent *= 2.0f;
                    percent *= percent;
                    add = (percent * (valTo - valFrom));
                }
                else if (percent < 1.0f)
                {
                    // The gun swap happens here, so firing uses the new gun only after the switch
                    // completes and the state returns to ready.
                    if (gunIndex != nextGunIndex)
                    {
                        gunIndex = nextGunIndex;
                    }
                    percent -= 0.5f;
                    percent *= 2.0f;
                    percent = 1.0f - percent;
                    percent *= percent;
                    add = (percent * (valTo - valFrom));
                }
                else
                {
                    gunState = GunState.GUN_STATE_READY;
                    animationGunSwitchingStart = 0;
                }
                extraXRot += add;
                extraYRot -= 0.5f * add;
            }

            RasterizerState rasterizerState = new RasterizerState();
            rasterizerState.CullMode = CullMode.CullCounterClockwiseFace;
            rasterizerState.FillMode = FillMode.Solid;
            device.RasterizerState = rasterizerState;

            DepthStencilState depthStencilState = new DepthStencilState();
            depthStencilState.DepthBufferEnable = false;
            depthStencilState.DepthBufferWriteEnable = false;
            device.DepthStencilState = depthStencilState;

            // This uses the same muzzle transform as the flash in ShootAtPlayers, plus the
            // animation's extra pitch and yaw.
            Matrix worldMatrix =
                Matrix.CreateTranslation(new Vector3(6, 0, 0)) *
                (Matrix.CreateRotationX(players[playerIndex].updownRot + extraXRot) *
                Matrix.CreateRotationY(players[playerIndex].leftrightRot + extraYRot)) *
                Matrix.CreateTranslation(players[playerIndex].pos + new Vector3(0, 8, 0));


            effect.Parameters["xWorld"].SetValue(worldMatrix);

            effect.Parameters["xTexture"].SetValue(gun.gunTex);
            effect.CurrentTechnique = effect.Techniques["Textured"];
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, gunMesh.verts, 0, gunMesh.verts.Length, gunMesh.indices, 0, gunMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
            }
        }

        /// <summary>
        /// Draws every player and enabled item that stands in the given room, placed by that room's
        /// world matrix. The local player is skipped at depth 0 and 1, but it is drawn in deeper
        /// rooms, where the view can loop back to it. Each body undoes its owner's rotation and
        /// then applies the room's world matrix, with the head and gun arm chained onto the body
        /// transform.
        /// </summary>
        public void DrawPlayers(int cubeIndex, Matrix worldMatrix, int recursionDepth)
        {
            for (int i = 0; i < GLOBALS.MAX_PLAYERS; i++)
            {
                if (recursionDepth <= 1 && i == playerIndex)
                {
                    // Don't draw self:
                    continue;
                }

                Player player = players[i];

                if (player == null)
                    continue;

                if (player.currentCubeIndex != cubeIndex)
                    continue;

                Matrix tempWorld =
                    Matrix.CreateRotationY(player.leftrightRot) *
                    Matrix.CreateTranslation(player.pos) *
                    Matrix.Invert(player.currentRotation) *
                    worldMatrix;

                effect.Parameters["xWorld"].SetValue(tempWorld);
                effect.Parameters["xTexture"].SetValue(playerTex);
                effect.CurrentTechnique = effect.Techniques["TexturedNoShading"];
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, playerMesh.verts, 0, playerMesh.verts.Length, playerMesh.indices, 0, playerMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                }

                Matrix tempWorld2 =
                        Matrix.CreateRotationX(player.updownRot) *
                        Matrix.CreateTranslation(new Vector3(0, 4, 0)) *
                        tempWorld;

                effect.Parameters["xWorld"].SetValue(tempWorld2);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, playerHeadMesh.verts, 0, playerHeadMesh.verts.Length, playerHeadMesh.indices, 0, playerHeadMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                }

                Gun gun = null;

                if (player.currentGun >= 0 && player.currentGun < GLOBALS.MAX_GUNS)
                {
                    gun = guns[player.currentGun];
                }

                Matrix tempWorld3 =
                        Matrix.CreateTranslation(new Vector3(4, 0, 0)) *
                        Matrix.CreateRotationX(player.updownRot) *
                        Matrix.CreateTranslation(new Vector3(0, 6, 0)) *
                        tempWorld;

                effect.Parameters["xWorld"].SetValue(tempWorld3);

                if( gun != null && gun.gunTex != null)
                {
                    effect.Parameters["xTexture"].SetValue(gun.gunTex);
                }
                else
                {
                    effect.Parameters["xTexture"].SetValue(gunTex);
                }
                effect.CurrentTechnique = effect.Techniques["Textured"];
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, gunArmMesh.verts, 0, gunArmMesh.verts.Length, gunArmMesh.indices, 0, gunArmMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                }
            }

            // Draw items:
            for (int i = 0; i < GLOBALS.MAX_ITEMS; ++i)
            {
                if (items[i] != null)
                {
                    Item item = items[i];
                    if (item.enabled == false)
                        continue;

                    if (item.currentCubeIndex != cubeIndex)
                        continue;

                    // Items bob 5 units around a height of 7.5 and spin at 0.05 radians per frame,
                    // so one bob cycle takes about 126 frames.
                    Vector3 additional_pos = new Vector3(0, 7.5f + (float)Math.Sin(frameCounter * 0.05f) * 5, 0);
                    Matrix scale_matrix = Matrix.CreateScale(1.0f);

                    // Medkits are drawn smaller for type 11 and larger for type 12, and bob around
                    // a height of 5 instead.
                    if (item.type == 11 || item.type == 12)
                    {
                        scale_matrix = Matrix.CreateScale(item.type == 11 ? 0.75f : 1.5f);
                        additional_pos = new Vector3(0, 5 + (float)Math.Sin(frameCounter * 0.05f) * 5, 0);
                    }

                    Matrix tempWorld =
                        scale_matrix *
                        Matrix.CreateRotationY(frameCounter * 0.05f) *
                        Matrix.CreateTranslation(items[i].pos + additional_pos) *
                        Matrix.Invert(items[i].currentRotation) *
                        worldMatrix;

                    // Gun items show the gun mesh with that gun's texture. Medkits are drawn
                    // additively. Any other type, including spawn points, is visible only in
                    // creative mode.
                    if (item.type >= 0 && item.type <= 6)
                    {
                        effect.Parameters["xWorld"].SetValue(tempWorld);
                        Gun gun = null;
                        int gun_index = item.type;
                        if (gun_index >= 0 && gun_index < GLOBALS.MAX_GUNS)
                        {
                            gun = guns[gun_index];
                        }
                        if (gun != null)
                        {
                            effect.Parameters["xTexture"].SetValue(gun.gunTex);
                        }
                        else
                        {
                            effect.Parameters["xTexture"].SetValue(medpackTex);
                        }
                        effect.CurrentTechnique = effect.Techniques["Textured"];
                        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, gunMesh.verts, 0, gunMesh.verts.Length, gunMesh.indices, 0, gunMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                        }
                    }
                    else if (item.type == 11 || item.type == 12)
                    {
                        {
                            effect.Parameters["xWorld"].SetValue(tempWorld);

                            effect.Parameters["xTexture"].SetValue(medpackTex);
                        }
                        effect.CurrentTechnique = effect.Techniques["Textured"];

                        device.BlendState = BlendState.Additive;
                        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, medpackMesh.verts, 0, medpackMesh.verts.Length, medpackMesh.indices, 0, medpackMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                        }
                        device.BlendState = BlendState.Opaque;
                    }
                    else if (GLOBALS.CREATIVE_MODE)
                    {
                        effect.Parameters["xWorld"].SetValue(tempWorld);
                        effect.Parameters["xTexture"].SetValue(guns[0].gunTex);
                        effect.CurrentTechnique = effect.Techniques["Textured"];
                        foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                        {
                            pass.Apply();
                            device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, playerMesh.verts, 0, playerMesh.verts.Length, playerMesh.indices, 0, playerMesh.indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws each particle of a room with scale, then a world matrix from its position and
        /// direction with Up as up vector, then undoing its rotation, then the room's world. The
        /// blend state is switched to additive for each particle and back to opaque after it.
        /// </summary>
        public void DrawParticles(int cubeIndex, Matrix worldMatrix, int recursionDepth)
        {
            for (int i = 0; i < cubes[cubeIndex].particles.Count; i++)
            {
                Particle p = cubes[cubeIndex].particles[i];
                Matrix tempWorld =
                        Matrix.CreateScale(p.scale) *
                        Matrix.CreateWorld(p.pos, p.dir, Vector3.Up) *
                        Matrix.Invert(p.rotation) *
                        worldMatrix;

                effect.Parameters["xTexture"].SetValue(particleTex);
                effect.Parameters["xWorld"].SetValue(tempWorld);
                if (p.isPointSprite == true)
                {
                    effect.CurrentTechnique = effect.Techniques["PointSprites2"];
                }
                else
                {
                    effect.CurrentTechnique = effect.Techniques["ColoredTextured"];
                }
                device.BlendState = BlendState.Additive;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, p.mesh.verts, 0, p.mesh.verts.Length, p.mesh.indices, 0, p.mesh.indices.Length / 3, VertexPositionColorTexture.VertexDeclaration);
                }
                device.BlendState = BlendState.Opaque;
            }
        }

        /// <summary>
        /// Draws a room's tile edges as lines with zero depth bias, then leaves the device with the
        /// small depth bias that DrawCube uses for solid tiles.
        /// </summary>
        public void DrawWireframe(int cubeIndex, Matrix worldMatrix, int recursionDepth)
        {
            RasterizerState rasterizerState = new RasterizerState();
            rasterizerState.CullMode = CullMode.CullCounterClockwiseFace;
            rasterizerState.FillMode = FillMode.Solid;
            rasterizerState.DepthBias = 0f;
            device.RasterizerState = rasterizerState;

            effect.CurrentTechnique = effect.Techniques["Wireframe"];
            foreach (EffectPass pass in effect.CurrentTechnique.Passes)
            {
                pass.Apply();
                device.DrawUserIndexedPrimitives(PrimitiveType.LineList, cubes[cubeIndex].vertices, 0, cubes[cubeIndex].vertices.Length, cubes[cubeIndex].lineIndices, 0, cubes[cubeIndex].lineIndices.Length / 2, VertexPositionNormalTexture.VertexDeclaration);
            }

            rasterizerState = new RasterizerState();
            rasterizerState.CullMode = CullMode.CullCounterClockwiseFace;
            rasterizerState.FillMode = FillMode.Solid;
            rasterizerState.DepthBias = 0.00004f;
            device.RasterizerState = rasterizerState;
        }
        /// <summary>
        /// Draws one room and, up to GLOBALS.DRAW_RECURSION_DEPTH, the rooms seen through its
        /// faces. Beyond depth 1, the face shared with the parent is first drawn into the stencil
        /// with increment. Deeper neighbours are drawn next, then this room's tiles, players and
        /// particles only where the stencil equals depth - 1. The same face is finally drawn with
        /// decrement to undo the mark. Depth 0 and 1 draw only where the stencil is still 0.
        /// </summary>
        public void DrawCube(int cubeIndex, Matrix worldMatrix, int parentIndex, Matrix oldWorldMatrix, Vector3 dir, int recursionDepth)
        {
            RasterizerState rasterizerState = new RasterizerState();
            rasterizerState.CullMode = CullMode.CullCounterClockwiseFace;
            rasterizerState.FillMode = FillMode.Solid;
            rasterizerState.DepthBias = 0.00004f;
            device.RasterizerState = rasterizerState;
            // Incrementing with depth and color writes off marks exactly the pixels seen through
            // this chain of faces, without hiding anything already drawn.
            if (recursionDepth > 1)
            {
                DepthStencilState depthStencilState = new DepthStencilState();
                depthStencilState.StencilEnable = true;
                depthStencilState.DepthBufferWriteEnable = false;
                depthStencilState.DepthBufferEnable = false;
                depthStencilState.ReferenceStencil = 0;
                depthStencilState.StencilFunction = CompareFunction.Always;
                depthStencilState.StencilPass = StencilOperation.IncrementSaturation;
                device.DepthStencilState = depthStencilState;
                device.BlendState = BlendState.Additive;
                float halfSize = Cube.numTiles * Cube.halfSize * 1f;
                // The quad is moved to the parent's face that points along dir, and drawn with the
                // parent's world matrix, oldWorldMatrix.
                if (dir.X != 0)
                {
                    faceVerts[0].Position = new Vector3(dir.X * halfSize, -halfSize * dir.X, -halfSize);
                    faceVerts[1].Position = new Vector3(dir.X * halfSize, halfSize * dir.X, -halfSize);
                    faceVerts[2].Position = new Vector3(dir.X * halfSize, halfSize * dir.X, halfSize);
                    faceVerts[3].Position = new Vector3(dir.X * halfSize, -halfSize * dir.X, halfSize);
                }
                else if (dir.Y != 0)
                {
                    faceVerts[0].Position = new Vector3(-halfSize * dir.Y*-1, dir.Y * halfSize, -halfSize);
                    faceVerts[1].Position = new Vector3(halfSize * dir.Y*-1, dir.Y * halfSize, -halfSize);
                    faceVerts[2].Position = new Vector3(halfSize * dir.Y*-1, dir.Y * halfSize, halfSize);
                    faceVerts[3].Position = new Vector3(-halfSize * dir.Y*-1, dir.Y * halfSize, halfSize);
                }
                else if (dir.Z != 0)
                {
                    faceVerts[0].Position = new Vector3(-halfSize * dir.Z, -halfSize, dir.Z * halfSize);
                    faceVerts[1].Position = new Vector3(halfSize * dir.Z, -halfSize, dir.Z * halfSize);
                    faceVerts[2].Position = new Vector3(halfSize * dir.Z, halfSize, dir.Z * halfSize);
                    faceVerts[3].Position = new Vector3(-halfSize * dir.Z, halfSize, dir.Z * halfSize);
                }
                effect.CurrentTechnique = effect.Techniques["ColoredNoShading"];
                effect.Parameters["xWorld"].SetValue(oldWorldMatrix);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, faceVerts, 0, faceVerts.Length, faceIndices, 0, faceIndices.Length / 3, VertexPositionColor.VertexDeclaration);
                }

                depthStencilState = new DepthStencilState();
                device.DepthStencilState = depthStencilState;
                device.BlendState = BlendState.Opaque;
            }
            if (recursionDepth < GLOBALS.DRAW_RECURSION_DEPTH)
            {
                // This is the room's centre in view space, despite its name; the visibility test
                // measures the face direction from here.
                Vector3 cameraPos = Vector3.Transform(new Vector3(0, 0, 0), worldMatrix);
                foreach (CubeInfo adjacentCube in cubes[cubeIndex].adjacentCubes)
                {
                    Vector3 tPos = Vector3.Transform(Vector3.Multiply(adjacentCube.translation, Cube.numTiles * Cube.halfSize), worldMatrix);
                    Vector3 tempDir = tPos - cameraPos;
                    tempDir.Normalize();
                    Vector3 tempDir2 = cameraPosition - tPos;
                    tempDir2.Normalize();
                    // The dot product compares the direction from the room centre out to a face
                    // with the direction from that face back to the eye. A value at or below 0.1
                    // means the eye is on the room's inner side of that face, so the neighbour
                    // behind it can be visible.
                    float result = Vector3.Dot(tempDir, tempDir2);

                    Vector3 halfSizes = new Vector3(Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles);
                    // The frustum test uses a box around this room's centre, the same box for all
                    // six faces.
                    BoundingBox box = new BoundingBox(cameraPos - halfSizes, cameraPos + halfSizes);
                    ContainmentType test = frustum.Contains(box);
                    if (result <= 0.1f &&
                        adjacentCube.index != parentIndex &&
                        test != ContainmentType.Disjoint)
                    {
                        // The neighbour sits one room width away along the face direction, turned
                        // by its adjacency rotation and then by this room's world matrix.
                        Vector3 translation = Vector3.Multiply(adjacentCube.translation, Cube.numTiles * Cube.size);
                        Matrix world = adjacentCube.rotation * Matrix.CreateTranslation(translation) * worldMatrix;
                        DrawCube(adjacentCube.index, world, cubeIndex, worldMatrix, adjacentCube.translation, recursionDepth + 1);
                    }
                }
            }
            if (recursionDepth > 1)
            {
                DepthStencilState depthStencilState = new DepthStencilState();
                depthStencilState = new DepthStencilState();
                depthStencilState.StencilEnable = true;
                depthStencilState.DepthBufferWriteEnable = true;
                // Only pixels marked by exactly depth - 1 faces get this room's tiles and players,
                // so each level of nesting fills just its own portal area.
                depthStencilState.ReferenceStencil = recursionDepth - 1;
                depthStencilState.StencilFunction = CompareFunction.Equal;
                depthStencilState.StencilPass = StencilOperation.Keep;
                device.DepthStencilState = depthStencilState;
                device.BlendState = BlendState.AlphaBlend;
                effect.Parameters["xTexture"].SetValue(tileTex);
                effect.CurrentTechnique = effect.Techniques["Textured"];
                effect.Parameters["xWorld"].SetValue(worldMatrix);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, cubes[cubeIndex].vertices, 0, cubes[cubeIndex].vertices.Length, cubes[cubeIndex].indices, 0, cubes[cubeIndex].indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                }

                // Draw all players:
                DrawPlayers(cubeIndex, worldMatrix, recursionDepth);


                depthStencilState = new DepthStencilState();
                depthStencilState.StencilEnable = true;
                depthStencilState.DepthBufferWriteEnable = false;
                depthStencilState.ReferenceStencil = recursionDepth - 1;
                depthStencilState.StencilFunction = CompareFunction.Equal;
                depthStencilState.StencilPass = StencilOperation.Keep;
                device.DepthStencilState = depthStencilState;
                DrawParticles(cubeIndex, worldMatrix, recursionDepth);

                depthStencilState = new DepthStencilState();
                depthStencilState.StencilEnable = true;
                depthStencilState.DepthBufferWriteEnable = false;
                depthStencilState.DepthBufferEnable = false;
                depthStencilState.ReferenceStencil = 1;
                depthStencilState.StencilFunction = CompareFunction.Always;
                // Decrementing through the same face quad restores the counts the parent's level
                // expects.
                depthStencilState.StencilPass = StencilOperation.DecrementSaturation;
                device.DepthStencilState = depthStencilState;
                device.BlendState = BlendState.Additive;
                float halfSize = Cube.numTiles * Cube.halfSize * 1f;
                if (dir.X != 0)
                {
                    faceVerts[0].Position = new Vector3(dir.X * halfSize, -halfSize * dir.X, -halfSize);
                    faceVerts[1].Position = new Vector3(dir.X * halfSize, halfSize * dir.X, -halfSize);
                    faceVerts[2].Position = new Vector3(dir.X * halfSize, halfSize * dir.X, halfSize);
                    faceVerts[3].Position = new Vector3(dir.X * halfSize, -halfSize * dir.X, halfSize);
                }
                else if (dir.Y != 0)
                {
                    faceVerts[0].Position = new Vector3(-halfSize * dir.Y*-1, dir.Y * halfSize, -halfSize);
                    faceVerts[1].Position = new Vector3(halfSize * dir.Y*-1, dir.Y * halfSize, -halfSize);
                    faceVerts[2].Position = new Vector3(halfSize * dir.Y*-1, dir.Y * halfSize, halfSize);
                    faceVerts[3].Position = new Vector3(-halfSize * dir.Y*-1, dir.Y * halfSize, halfSize);
                }
                else if (dir.Z != 0)
                {
                    faceVerts[0].Position = new Vector3(-halfSize * dir.Z, -halfSize, dir.Z * halfSize);
                    faceVerts[1].Position = new Vector3(halfSize * dir.Z, -halfSize, dir.Z * halfSize);
                    faceVerts[2].Position = new Vector3(halfSize * dir.Z, halfSize, dir.Z * halfSize);
                    faceVerts[3].Position = new Vector3(-halfSize * dir.Z, halfSize, dir.Z * halfSize);
                }
                effect.CurrentTechnique = effect.Techniques["ColoredNoShading"];
                effect.Parameters["xWorld"].SetValue(oldWorldMatrix);
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, faceVerts, 0, faceVerts.Length, faceIndices, 0, faceIndices.Length / 3, VertexPositionColor.VertexDeclaration);
                }

                depthStencilState = new DepthStencilState();
                device.DepthStencilState = depthStencilState;
                device.BlendState = BlendState.Opaque;
            }

            // Depth 0 and 1 draw where the stencil is 0, so they cover everything not claimed by a
            // deeper portal.
            if (recursionDepth <= 1)
            {
                DepthStencilState depthStencilState = new DepthStencilState();
                depthStencilState = new DepthStencilState();
                depthStencilState.StencilEnable = true;
                depthStencilState.DepthBufferWriteEnable = true;
                depthStencilState.ReferenceStencil = 0;
                depthStencilState.StencilFunction = CompareFunction.Equal;
                depthStencilState.StencilPass = StencilOperation.Keep;
                device.DepthStencilState = depthStencilState;
                effect.Parameters["xTexture"].SetValue(tileTex);
                effect.CurrentTechnique = effect.Techniques["Textured"];
                effect.Parameters["xWorld"].SetValue(worldMatrix);

                device.BlendState = BlendState.AlphaBlend;
                foreach (EffectPass pass in effect.CurrentTechnique.Passes)
                {
                    pass.Apply();
                    device.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, cubes[cubeIndex].vertices, 0, cubes[cubeIndex].vertices.Length, cubes[cubeIndex].indices, 0, cubes[cubeIndex].indices.Length / 3, VertexPositionNormalTexture.VertexDeclaration);
                }

                // Draw all players:
                DrawPlayers(cubeIndex, worldMatrix, recursionDepth);

                depthStencilState = new DepthStencilState();
                depthStencilState.StencilEnable = true;
                depthStencilState.DepthBufferWriteEnable = false;
                depthStencilState.ReferenceStencil = 0;
                depthStencilState.StencilFunction = CompareFunction.Equal;
                depthStencilState.StencilPass = StencilOperation.Keep;
                device.DepthStencilState = depthStencilState;
                DrawParticles(cubeIndex, worldMatrix, recursionDepth);
            }
        }

        /// <summary>
        /// Applies an explosion's area effect to players in the bullet's room, or in the neighbour
        /// across the shift face. The centre and each player are brought into room-local
        /// coordinates. A local player within the radius gets a push that grows linearly toward the
        /// centre, capped at GLOBALS.ROCKET_JUMP_MAX_VELOCITY. If the local player fired the
        /// bullet, every player in range, the shooter included, gets a damage message scaled by the
        /// squared closeness.
        /// </summary>
        public void AreaEffect(Bullet bullet, float radius, Vector3 shift)
        {
            // take into account rotation of the box when calculating what players are within its area affect:

            int cubeIndex = bullet.cubeIndex;
            Matrix curMatrix = bullet.rotationMatrix;

            if (shift.LengthSquared() > 0.0f)
            {
                Vector3 shift2 = Vector3.Transform(shift, Matrix.Invert(bullet.rotationMatrix));

                int nextCubeDir = -1;
                for (int i = 0; i < 6; i++)
                {
                    float result = Vector3.Dot(dirs[i], shift2);
                    if (result > 0.9f)
                    {
                        nextCubeDir = i;
                    }
                }
                curMatrix = cubes[bullet.cubeIndex].adjacentCubes[nextCubeDir].rotation * bullet.rotationMatrix;
                cubeIndex = cubes[bullet.cubeIndex].adjacentCubes[nextCubeDir].index;
            }

            // Subtracting a room width along the shift places the centre where it sits relative to
            // the neighbour, before undoing the neighbour's rotation.
            Vector3 pos = Vector3.Transform(bullet.pos - shift * Cube.numTiles * Cube.size, Matrix.Invert(curMatrix));

            float radiusSq = radius * radius;
            for (int i = 0; i < players.Length; i++)
            {
                Player player = players[i];
                if (player != null)
                {
                    if (cubeIndex == player.currentCubeIndex)
                    {
                        Vector3 playerPos = Vector3.Transform(player.pos, Matrix.Invert(player.currentRotation));

                        Vector3 diff = playerPos - pos;
                        // Process player:
                        if (diff.LengthSquared() < radiusSq)
                        {
                            if (i == playerIndex)
                            {
                                Vector3 pushDir = diff;
                                pushDir.Normalize();
                                pushDir = Vector3.Transform(pushDir, player.currentRotation);
                                // The push fraction falls linearly from 1 at the centre to 0 at
                                // the edge; for example, radius 100 and distance 25 give 0.75 of
                                // the gun's rocket-jump force.
                                float rocket_jump_f = 1.0f - diff.Length() / radius;
                                players[playerIndex].rocketJumpVel += pushDir * Math.Min(rocket_jump_f * guns[bullet.gunIndex].bulletRocketJumpForce, GLOBALS.ROCKET_JUMP_MAX_VELOCITY);
                            }

                            // Damage the player
                            if (bullet.playerIndex == playerIndex)
                            {
                                // Damage falls with the square of closeness. For example,
                                // damageArea 100, radius 60 and distance 30 give (1 - 0.5)^2 =
                                // 0.25, so 25 damage.
                                float f = 1.0f - diff.Length() / radius;
                                f = f*f;
                                int damage = (int)(guns[bullet.gunIndex].damageArea * f);

                                // messageType = 0x06 : player damage
                                // 1 byte: playerIndex of player that caused this damage
                                // 1 byte: bool if the player fired his gun
                                // 1 byte: bool if a player was hit
                                // 1 bytes: playerIndex of player that is hit
                                // 1 byte: damageAmount the player suffered

                                NetOutgoingMessage outmsg = s_client.CreateMessage();
                                byte messageType = 0x06;
                                outmsg.Write(messageType);
                                outmsg.Write((byte)bullet.playerIndex);
                                outmsg.Write(false);
                                outmsg.Write(true);
                                outmsg.Write((byte)i);
                                outmsg.Write((byte)damage);

                                s_client.SendMessage(outmsg, NetDeliveryMethod.ReliableUnordered);
                                s_client.FlushSendQueue();
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the explosion in the bullet's room and in each neighbour whose face lies within
        /// the radius, at most one face per axis. Rooms that touch only diagonally are not tested.
        /// </summary>
        void AreaEffectAcrossCubes(Bullet bullet, float radius)
        {
            AreaEffect(bullet, radius, Vector3.Zero);
            Vector3 shift = new Vector3(0, 0, 0);
            if (bullet.pos.X + radius > Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Right;
                AreaEffect(bullet, radius, shift);
            }
            else if (bullet.pos.X - radius < -Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Left;
                AreaEffect(bullet, radius, shift);
            }
            if (bullet.pos.Y + radius > Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Up;
                AreaEffect(bullet, radius, shift);
            }
            else if (bullet.pos.Y - radius < -Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Down;
                AreaEffect(bullet, radius, shift);
            }
            if (bullet.pos.Z + radius > Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Backward;
                AreaEffect(bullet, radius, shift);
            }
            else if (bullet.pos.Z - radius < -Cube.numTiles * Cube.halfSize)
            {
                shift = Vector3.Forward;
                AreaEffect(bullet, radius, shift);
            }
        }

        /// <summary>
        /// Returns the tile type one step above a tile given in the room's corner-based
        /// coordinates, where "above" is world up turned into the room's orientation. If that step
        /// leaves the room, the position is carried through the face into the neighbour, whose
        /// rotation and index are swapped in, and the tile is read there.
        /// </summary>
        public int GetAboveTileType(Vector3 tilePos, int cubeIndex, Matrix currentRotation)
        {
            Vector3 shift = Vector3.Transform(Vector3.Up, Matrix.Invert(currentRotation));

            tilePos += shift * Cube.size;

            int x = (int)Math.Floor(tilePos.X / Cube.size);
            int y = (int)Math.Floor(tilePos.Y / Cube.size);
            int z = (int)Math.Floor(tilePos.Z / Cube.size);
            if (x < 0 || x > Cube.numTiles - 1 || y < 0 || y > Cube.numTiles - 1 || z < 0 || z > Cube.numTiles - 1)
            {
                // Segment is not within another cube
                tilePos -= shift * Cube.size * Cube.numTiles;
                tilePos -= new Vector3(1, 1, 1) * Cube.halfSize * Cube.numTiles;
                tilePos = Vector3.Transform(tilePos, currentRotation);
                int nextCubeDir = -1;
                for (int i = 0; i < 6; i++)
                {
                    float result = Vector3.Dot(dirs[i], shift);
                    if (result > 0.9f)
                    {
                        nextCubeDir = i;
                    }
                }
                currentRotation = cubes[cubeIndex].adjacentCubes[nextCubeDir].rotation * currentRotation;
                cubeIndex = cubes[cubeIndex].adjacentCubes[nextCubeDir].index;
                tilePos = Vector3.Transform(tilePos, Matrix.Invert(currentRotation));
                tilePos += new Vector3(1, 1, 1) * Cube.halfSize * Cube.numTiles;
                x = (int)Math.Floor(tilePos.X / Cube.size);
                y = (int)Math.Floor(tilePos.Y / Cube.size);
                z = (int)Math.Floor(tilePos.Z / Cube.size);

                return cubes[cubeIndex].tiles[x, y, z];
            }
            else
            {
                return cubes[cubeIndex].tiles[x, y, z];
            }
        }
        /// <summary>
        /// Pushes a box out of solid tiles (types 1 and 2) in a room, or in the neighbour across
        /// the shift face. The box is brought into room-local corner coordinates to find the tile
        /// range it overlaps, clamped to the room. The range is walked starting from the side
        /// nearest the box's centre, and each overlap is resolved along one axis, with velocity
        /// along that axis cleared only when it points into the tile.
        /// </summary>
        public void Collide(PhysicsBox box, Vector3 shift, int cubeIndex, Matrix currentRotation)
        {
            if (GetPlayer() == null)
                return;

            if (shift.LengthSquared() > 0.0f)
            {
                Vector3 shift2 = Vector3.Transform(shift, Matrix.Invert(currentRotation));
                int nextCubeDir = -1;
                for (int i = 0; i < 6; i++)
                {
                    float result = Vector3.Dot(dirs[i], shift2);
                    if (result > 0.9f)
                    {
                        nextCubeDir = i;
                    }
                }
                // following shift is done using the current rotation matrix
                currentRotation = cubes[cubeIndex].adjacentCubes[nextCubeDir].rotation * currentRotation;
                cubeIndex = cubes[cubeIndex].adjacentCubes[nextCubeDir].index;
            }
            Cube cube = cubes[cubeIndex];

            Vector3 collidePosition = Vector3.Transform(box.pos - shift * Cube.numTiles * Cube.size, Matrix.Invert(currentRotation));

            Vector3 halfSizes = new Vector3(Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles, Cube.halfSize * Cube.numTiles);
            collidePosition += halfSizes;

            Vector3 posVect = Vector3.Transform(box.ext, Matrix.Invert(currentRotation));
            posVect.X = Math.Abs(posVect.X);
            posVect.Y = Math.Abs(posVect.Y);
            posVect.Z = Math.Abs(posVect.Z);

            int minX = (int)Math.Floor((collidePosition.X - posVect.X) / Cube.size);
            int maxX = (int)Math.Floor((collidePosition.X + posVect.X) / Cube.size);
            int minY = (int)Math.Floor((collidePosition.Y - posVect.Y) / Cube.size);
            int maxY = (int)Math.Floor((collidePosition.Y + posVect.Y) / Cube.size);
            int minZ = (int)Math.Floor((collidePosition.Z - posVect.Z) / Cube.size);
            int maxZ = (int)Math.Floor((collidePosition.Z + posVect.Z) / Cube.size);
            minX = Math.Max(minX, 0);
            maxX = Math.Min(maxX, Cube.numTiles - 1);
            minY = Math.Max(minY, 0);
            maxY = Math.Min(maxY, Cube.numTiles - 1);
            minZ = Math.Max(minZ, 0);
            maxZ = Math.Min(maxZ, Cube.numTiles - 1);

            Vector3 hSize = new Vector3(Cube.halfSize, Cube.halfSize, Cube.halfSize);


            // Each flag chooses whether that axis is walked upward or downward: upward when the
            // centre is nearer the lowest overlapped tile. For example, with a tile size of 8 and
            // a centre at x 10 over tiles 0 to 2, 10 - 4 = 6 < 20 - 10 = 10, so X runs upward from
            // tile 0.
            bool doX = collidePosition.X - (minX * Cube.size + Cube.halfSize) < (maxX * Cube.size + Cube.halfSize - collidePosition.X);
            bool doY = collidePosition.Y - (minY * Cube.size + Cube.halfSize) < (maxY * Cube.size + Cube.halfSize - collidePosition.Y);
            bool doZ = collidePosition.Z - (minZ * Cube.size + Cube.halfSize) < (maxZ * Cube.size + Cube.halfSize - collidePosition.Z);
            for (int j = 0; j <= maxY - minY; j++)
            {
                for (int i = 0; i <= maxX - minX; i++)
                {
                    for (int l = 0; l <= maxZ - minZ; l++)
                    {
                        int x = doX ? minX + i : maxX - i;
                        int y = doY ? minY + j : maxY - j;
                        int z = doZ ? minZ + l : maxZ - l;

                        if (cube.tiles[x, y, z] == 1 || cube.tiles[x, y, z] == 2)
                        {
                            Vector3 intDepth = new Vector3(0, 0, 0);
                            Vector3 pos = new Vector3(x * Cube.size + Cube.halfSize, y * Cube.size + Cube.halfSize, z * Cube.size + Cube.halfSize);
                            pos -= halfSizes;
                            pos = Vector3.Transform(pos, currentRotation);
                            // The overlap is measured in the shared frame, where the tile centre
                            // has just been rotated. Box position is re-read for every tile, so
                            // earlier pushes in this loop are taken into account.
                            collidePosition = box.pos - shift * Cube.numTiles * Cube.size;
                            intDepth = GetIntersectionDepth(collidePosition, box.ext, pos, hSize);

                            // check if above tile is solid
                            bool ignore_intersection = false;

                            // A shallow upward overlap, of at most 17 units, onto a tile whose
                            // upper neighbour is empty is resolved vertically. This lets the box
                            // step up onto a one-tile ledge instead of being stopped by it.
                            if (intDepth.Y <= 17f && intDepth.Y > 0)
                            {
                                Vector3 tilePos = new Vector3(x * Cube.size + Cube.halfSize, y * Cube.size + Cube.halfSize, z * Cube.size + Cube.halfSize);
                                if (GetAboveTileType(tilePos, cubeIndex, currentRotation) == 0)
                                {
                                    ignore_intersection = true;
                                }
                            }

                            if (intDepth.Length() > 0)
                            {
                                // The vertical axis wins when its overlap is the smallest of the
                                // non-zero ones, or when the step rule applies; otherwise the
                                // smaller of X and Z is used.
                                if ((Math.Abs(intDepth.Y) <= Math.Abs(intDepth.X) || intDepth.X == 0) &&
                                    (Math.Abs(intDepth.Y) <= Math.Abs(intDepth.Z) || intDepth.Z == 0) || ignore_intersection == true)
                                {
                                    intDepth.X = 0;
                                    intDepth.Z = 0;
                                    // Velocity is cleared only when it points into the push. For
                                    // example, falling at -3 with a push of +2 gives -6, so
                                    // vertical velocity becomes zero and the box is marked as on
                                    // the ground.
                                    if (box.GetVelocity().Y * intDepth.Y <= 0)
                                    {
                                        box.SetVelocityY(0);
                                        if (intDepth.Y > 0)
                                        {
                                            box.SetIsOnGround(true);
                                        }
                                    }
                                }
                                else
                                {
                                    intDepth.Y = 0;
                                    if (Math.Abs(intDepth.X) <= Math.Abs(intDepth.Z) || intDepth.Z == 0)
                                    {
                                        intDepth.Z = 0;
                                        if (box.GetVelocity().X * intDepth.X <= 0)
                                        {
                                            box.SetVelocityX(0);
                                        }
                                    }
                                    else
                                    {
                                        intDepth.X = 0;
                                        if (box.GetVelocity().Z * intDepth.Z <= 0)
                                        {
                                            box.SetVelocityZ(0);
                                        }
                                    }
                                }
                                box.pos.X += intDepth.X;
                                box.pos.Y += intDepth.Y;
                                box.pos.Z += intDepth.Z;
                            }
                        }
                    }
                }
            }
        }

        public Vector3 CollideStair(int x, int y, int z, Vector3 offset)
        {
            return Vector3.Zero;
        }

        /// <summary>
        /// Returns how far box 1 must move on each axis to leave box 2, or zero if they are
        /// separated on any axis. Touching within 0.000001 counts as separated. For example, with X
        /// extents summing to 8, centres 5 apart give +3, and -5 apart give -3.
        /// </summary>
        public Vector3 GetIntersectionDepth(Vector3 pos1, Vector3 ext1, Vector3 pos2, Vector3 ext2)
        {
            float deltaX = pos1.X - pos2.X;
            float deltaY = pos1.Y - pos2.Y;
            float deltaZ = pos1.Z - pos2.Z;

            float minDistX = ext1.X + ext2.X;
            float minDistY = ext1.Y + ext2.Y;
            float minDistZ = ext1.Z + ext2.Z;

            if (Math.Abs(deltaX) - minDistX >= -0.000001 || Math.Abs(deltaY) - minDistY >= -0.000001 || Math.Abs(deltaZ) - minDistZ >= -0.000001)
            {
                return new Vector3(0, 0, 0);
            }

            float depthX = deltaX > 0 ? minDistX - deltaX : -minDistX - deltaX;
            float depthY = deltaY > 0 ? minDistY - deltaY : -minDistY - deltaY;
            float depthZ = deltaZ > 0 ? minDistZ - deltaZ : -minDistZ - deltaZ;

            return new Vector3(depthX, depthY, depthZ);
        }

        /// <summary>
        /// Writes the tiles of all eight rooms, room by room with x outermost, then y, then z, in
        /// the order LoadFile reads them back.
        /// </summary>
        public void SaveFile()
        {
            FileStream fs = System.IO.File.OpenWrite("hc0" + currentSaveIndex);
            BinaryWriter bw = new BinaryWriter(fs);
            for (int i = 0; i < 8; i++)
            {
                for (int j = 0; j < Cube.numTiles; j++)
                {
                    for (int k = 0; k < Cube.numTiles; k++)
                    {
                        for (int l = 0; l < Cube.numTiles; l++)
                        {
                            bw.Write(cubes[i].tiles[j, k, l]);
                        }
                    }
                }
            }
            // Closing the writer also closes the file stream underneath it.
            bw.Close();
        }
        /// <summary>
        /// Reads the same layout, one Int32 per tile, and rebuilds each room after loading it. A
        /// missing or short file is reported on the console and the game goes on.
        /// </summary>
        public void LoadFile()
        {
            FileStream fs = null;
            try
            {
                fs = System.IO.File.OpenRead("hc0" + currentSaveIndex);
                BinaryReader br = new System.IO.BinaryReader(fs);
                for (int i = 0; i < 8; i++)
                {
                    for (int j = 0; j < Cube.numTiles; j++)
                    {
                        for (int k = 0; k < Cube.numTiles; k++)
                        {
                            for (int l = 0; l < Cube.numTiles; l++)
                            {
                                cubes[i].tiles[j, k, l] = br.ReadInt32();
                            }
                        }
                    }
                    // Each room's geometry is rebuilt as soon as it is loaded. A file that ends
                    // partway leaves the earlier rooms loaded and the current one partly
                    // overwritten without a rebuild.
                    cubes[i].GenerateGeometry();
                }
                br.Close();
            }
            catch (IOException e)
            {
                Output("Load failed: " + e.Message);
            }
            finally
            {
                // Closing a stream that br.Close has already closed has no further effect.
                if (fs != null)
                    fs.Close();
            }
        }

    }
}
