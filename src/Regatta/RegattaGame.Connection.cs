/*
 * Draws the in-game IMGUI screens and manages connecting to a party. HeistMap projects world
 * positions onto a square sea chart and adds a prize panel. ModePicker, CoursePoster and
 * CourseArrow build the solo voyage picker. ModeGuide and TimeCard draw the mode hint plaque and
 * the trial result. On the network side, Connect builds either a RelaySession, whose Game becomes
 * the lan object, or a direct Lan. RecoverConnection then watches both for errors and retries with
 * the saved seat and return ticket until a deadline. The shared fields relay, lan, returnSeat,
 * lastSeat, ticket, attempts, deadline and retryAt tie these methods together, and Disconnect
 * resets them.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Regatta
{
    public sealed partial class RegattaGame : MonoBehaviour
    {
        void HeistMap()
        {
            // The chart takes no input, so every event other than Repaint returns at once.
            if(Event.current.type != EventType.Repaint) return;
            // The chart is a square as wide as the bounds are tall, anchored at their left edge.
            // For example, a board of height 200 at (10,20) gives radius 100 and center (110,120).
            Rect board=HeistMapBounds();
            float side=board.height;
            float radius=side/2;
            Vector2 center=new(board.x+radius,board.y+radius);
            // Offsets a world point from the arena center and clamps it with Course.Limit. It
            // flips Y because GUI y grows downward, then scales so ChartRange world units span one
            // radius in pixels. With radius 100 and ChartRange 100, a point 50 units north lands
            // 50 pixels above center.
            Vector2 Project(System.Numerics.Vector2 v)
            {
                var limited=Course.Limit(v-Race.ArenaCenter,136);
                return center+new Vector2(limited.X,-limited.Y)*(radius/ChartRange);
            }
            // Draws a square of side 2r centered on p, passing r as Box's final argument.
            void Disc(Vector2 p,float r,Color color)=>Box(p.x-r,p.y-r,r*2,r*2,color,r);
            // Turns the GUI matrix 45 degrees about p so the squares appear as diamonds. The Ink
            // square, one pixel larger on each side, shows as an outline around the Gold one. The
            // matrix is restored so later drawing is not rotated.
            void Gem(Vector2 p,float r)
            {
                var previous=GUI.matrix;
                GUIUtility.RotateAroundPivot(45,p);
                Box(p.x-r-1,p.y-r-1,r*2+2,r*2+2,Ink,1);
                Box(p.x-r,p.y-r,r*2,r*2,Gold,1);
                GUI.matrix=previous;
            }
            // Saves and restores both the matrix and the tint, so a rotated, coloured pin never
            // leaks into the next draw call.
            void Pin(Vector2 at,float angle,Color color,float size)
            {
                var previous=GUI.matrix;
                var oldColour=GUI.color;
                GUIUtility.RotateAroundPivot(angle,at);
                GUI.color=color;
                GUI.DrawTexture(new Rect(at.x-size/2,at.y-size/2,size,size),shipPin);
                GUI.color=oldColour;
                GUI.matrix=previous;
            }
            Stamp(seaChart,board.x,board.y,side,side);
            Text(center.x-12,board.y+3,24,17,"N",12,Paper,TextAnchor.MiddleCenter,true);
            // The harbour marker is built from three Paper boxes around the projected harbour
            // point.
            Vector2 harbour=Project(Race.Harbour);
            Box(harbour.x-1,harbour.y-5,2,10,Paper);
            Box(harbour.x-3,harbour.y-3,6,2,Paper);
            Box(harbour.x-4,harbour.y+3,8,2,Paper,1);
            // The four cache labels and the harbour name appear only in the expanded view.
            if(moreInfo)for(int i=0;i<4;i++)
            {
                Vector2 cache=Project(Race.Caches[i]);
                Text(cache.x-49,cache.y+12,98,18,Race.Islands[i],12,Paper,TextAnchor.MiddleCenter,true);
            }
            if(moreInfo)Text(harbour.x-65,harbour.y-33,130,17,"Port Marigold",13,Sea,TextAnchor.MiddleCenter,true);
            // While Scout is positive, the open vault gets a ringed gem.
            if(Boat.Scout>0)
            {
                Vector2 spyglass=Project(Race.Vault(race.OpenVault));
                Disc(spyglass,13,Sea);Disc(spyglass,9,Ink);Gem(spyglass,5);
            }
            // Starting at Owner+1 and wrapping with %4 draws the other ships first and the owner's
            // last, so the owner's pin sits on top. With Owner 2 the order is 3, 0, 1, 2. Each pin
            // is drawn twice: a larger Paper or Ink pin behind acts as an outline for the tinted
            // one.
            for(int step=1;step<=4;step++)
            {
                int id=(Owner+step)%4;
                if(race.Ships[id].Sunk > 0) continue;
                MotionPose pose=motion.Poses[id];
                Vector2 p=Project(pose.Hull);
                float angle=pose.Heading*Mathf.Rad2Deg;
                float size=moreInfo?20:14;
                Pin(p,angle,id==Owner?Paper:Ink,size+5);
                Pin(p,angle,Fleet.Tint(id),size);
            }
            // When the local player stands on another crew's deck, a small dot marks their feet.
            if(Me.Deck != Owner)
            {
                Vector2 me=Project(motion.Poses[Local].Feet);
                Disc(me,4,Ink);Disc(me,2.6F,Paper);
            }
            // The panel sits right of the chart and starts 12 pixels higher per visible prize,
            // while each prize row adds 25 to its height. With two prizes it starts at center.y-46
            // and is 76 tall.
            float x=board.x+side+7,y=center.y-22;
            int visiblePrizes=0;for(int i=0;i<4;i++)if(race.PrizeVisible(i))visiblePrizes++;
            y-=visiblePrizes*12;
            // Checks in order: an active scout shows the vault island with a countdown, then cargo
            // points home, then a raid delay counts down, and otherwise the open vault is named.
            // Ticks are divided by 60 and rounded up, so 90 ticks shows 2s.
            string heading=Boat.Scout>0?Race.Islands[race.OpenVault]+" "+Mathf.CeilToInt(Boat.Scout*(1F/60))+"s":Boat.Cargo?"Port Marigold":race.VaultDelay>0?$"Next raid  {Mathf.CeilToInt(race.VaultDelay*(1F/60))}s":Race.Islands[race.OpenVault];
            Box(x,y,144,26+25*visiblePrizes,Ink,8);
            Text(x+8,y+1,130,HitSlop,heading,14,Paper,TextAnchor.MiddleLeft,true);
            int prizeLine=0;
            for(int i=0;i<4;i++)if(race.PrizeVisible(i))
            {
                Prize prize=race.Prizes[i];
                // A carried prize belongs to the carrier's ship (carrier%4, so carrier 5 maps to
                // ship 1). Otherwise it belongs to prize.Ship, and a negative value means nobody
                // holds it.
                int loyal=prize.Carrier>=0?prize.Carrier%4:prize.Ship;
                System.Numerics.Vector2 prizePosition=race.PrizePosition(i);
                Vector2 mark=Project(prizePosition);
                // prizeLine counts only visible prizes, so rows stay 25 pixels apart with no gaps
                // for hidden ones.
                float lineY=y+37+25*prizeLine++;
                // An unowned prize shows its distance from the local player in metres. A prize
                // held by the local player shows "You", any other carrier shows a pirate name, and
                // a prize left on a ship shows that ship's name.
                string who=loyal<0?$"{System.Numerics.Vector2.Distance(Me.P,prizePosition):F0} m":prize.Carrier==Local?"You":prize.Carrier>=0?PirateName(prize.Carrier):Names[loyal];
                if(loyal>=0)
                {
                    Disc(mark,moreInfo?12:9,Ink);Disc(mark,moreInfo?11:8,Fleet.Tint(loyal));Gem(mark,moreInfo?7:5);
                    Disc(new Vector2(x+13,lineY),5,Fleet.Tint(loyal));
                }
                else
                {
                    Disc(mark,moreInfo?12:9,Paper);Gem(mark,moreInfo?8:6);
                    Gem(new Vector2(x+13,lineY),4);
                }
                Text(x+HitSlop,lineY-11,68,22,who,14,Paper,TextAnchor.MiddleLeft,true);
                Text(x+89,lineY-11,46,22,Race.Values[i].ToString(),14,Gold,TextAnchor.MiddleRight,true);
            }
            // The expanded view adds a roster box under the prize panel, one 20-pixel row per
            // ship.
            if(moreInfo)
            {
                float boardY=y+32+25*visiblePrizes;
                Box(x,boardY,144,84,Ink,8);
                for(int i=0;i<4;i++)
                {
                    Disc(new Vector2(x+13,boardY+12+i*20),4,Fleet.Tint(i));
                    Text(x+HitSlop,boardY+2+i*20,110,20,Names[i]+(i==Owner?"  (you)":""),13,Paper,TextAnchor.MiddleLeft,true);
                }
            }
        }

        /// <summary>
        /// An invisible button with no content or style returns true when clicked inside bounds,
        /// laying click regions over art drawn separately.
        /// </summary>
        static bool Hit(Rect bounds)=>GUI.Button(bounds,GUIContent.none,GUIStyle.none);

        void ModePicker()
        {
            // The 1080 by 644 panel is centered on screen over a translucent backdrop.
            float left=width/2-540,top=height/2-322;Backdrop(new Color(.01F,.06F,.12F,.53F));
            Stamp(chart,left,top,1080,644);
            Stamp(wheel,left+34,top+20,52,52);
            Heading(left+101,top+18,524,54,"Choose your voyage",35,Paper,TextAnchor.MiddleLeft);
            Box(left+492,top+45,382,1,Edge,0);
            Stamp(compass,left+861,top+32,27,27);
            Text(left+894,top+HitSlop,148,42,"S O L O   P L A Y",15,Gold,TextAnchor.MiddleRight,true);
            float courseX=left+31;
            float modeX=left+465;
            float posterY=top+86;
            CoursePoster(courseX,posterY);
            for(int i=0;i<ModeNames.Length;i++)
            {
                // Index 6 is drawn as a single wide button under the three rows of cards that
                // indices 0 to 5 fill.
                if(i==6)
                {
                    // A full-span final button leaves the two-column card grid intact.
                    Rect fullMode=new(modeX,posterY+396,584,74);
                    Stamp(selection==i?focusedCard:fullMode.Contains(Event.current.mousePosition)?hoverCard:card,modeX,fullMode.y,584,74);
                    Stamp(wheel,modeX+17,fullMode.y+10,54,54);
                    Heading(modeX+77,fullMode.y+6,435,30,"Crew Battle   /   PvP",22,selection==i?Gold:Paper,TextAnchor.MiddleLeft);
                    Text(modeX+77,fullMode.y+35,491,30,Rules[i],16,Paper,TextAnchor.MiddleLeft,true);
                    if(Hit(fullMode))selection=i;
                    continue;
                }
                // Cards form two columns: i%2 picks the column and i/2 the row. For i=3 that is
                // column 1, row 1, at modeX+298 and posterY+132.
                float x=modeX+i%2*298,y=posterY+i/2*132;
                Rect use=new(x,y,286,125);
                bool active=i==selection,hover=use.Contains(Event.current.mousePosition);
                Stamp(active?focusedCard:hover?hoverCard:card,x,y,286,125);
                // A focused or hovered card enlarges its badge from 48 to 53, keeping it centered
                // on the same point.
                float size=active||hover?53:48;
                Stamp(modeBadges[i],x+143-size/2,y+29-size/2,size,size);
                Heading(x+6,y+52,274,30,ModeNames[i],22,active?Gold:Paper,TextAnchor.MiddleCenter);
                Text(x+6,y+80,274,40,Rules[i],16,(active||hover)?Paper:Mist,TextAnchor.MiddleCenter);
                if(Hit(use))selection=i;
            }
            float buttonY=top+569;
            if(Button(courseX,buttonY+4,148,"Back",false))choosing=false;
            // Selection 1 shows heat-count buttons. Selection 4 shows the saved best for the
            // current track when one exists, and every other selection shows control hints.
            if(selection==1)
            {
                if(Button(courseX+164,buttonY+4,121,"3 heats",prixHeats==3)) prixHeats=3;
                if(Button(courseX+299,buttonY+4,121,"5 heats",prixHeats==5)) prixHeats=5;
                if(!TouchMode) Text(modeX,buttonY+4,176,46,gamepad?"X   Change heats":"Tab   Change heats",15,Mist,TextAnchor.MiddleLeft,true);
            }
            else if(selection==4 && best[race.Track]!=null)
                Text(courseX+171,buttonY+4,340,46,$"Personal best    {best[race.Track].Finish:F2} s",17,Sea,TextAnchor.MiddleLeft,true);
            else
                Text(courseX+170,buttonY+4,438,46,gamepad?"D-pad   Browse     A   Start     B   Back":TouchMode?"Tap a course arrow and a mode":"Left / right   Course       Up / down   Mode",15,Mist,TextAnchor.MiddleLeft,false);
            // Hovering the start button darkens its label to Marine and draws an underline;
            // clicking it starts the solo race.
            Rect start=new(modeX+198,buttonY,386,56);
            bool ready=start.Contains(Event.current.mousePosition);
            Stamp(brass,start.x,buttonY,386,56);
            Text(start.x,buttonY-1,386,54,"Start "+ModeNames[selection],21,ready?Marine:Ink,TextAnchor.MiddleCenter,true);
            if(ready)Box(start.x+48,buttonY+42,290,2,Bronze,1);
            if(Hit(start))BeginSolo();
        }

        void CoursePoster(float x,float y)
        {
            int track=race.Track;
            Box(x-2,y-2,424,470,Edge,2);
            GUI.DrawTexture(new Rect(x,y,420,466),coursePrints[track]);
            Box(x+16,y+16,148,33,Ink,5);
            // The course number is shown zero-padded against a fixed total of five.
            Text(x+16,y+16,148,33,$"COURSE   {track+1:00} / {5:00}",15,Paper,TextAnchor.MiddleCenter,true);
            Heading(x+6,y+327,408,52,Tracks.Names[track],32,Paper,TextAnchor.MiddleCenter);
            Text(x+12,y+380,396,27,CourseNotes[track],17,Mist,TextAnchor.MiddleCenter,false);
            CourseArrow(x+16,y+180,-1);CourseArrow(x+354,y+180,1);
            for(int i=0;i<5;i++)
            {
                // Five dots are spaced 27 pixels apart around the poster center. Clicking one
                // passes its offset from the current track, so dot 4 while on track 1 passes 3.
                float dotX=x+210+(i-2)*27;Rect use=new(dotX-13,y+414,26,38);
                if(i==track)Stamp(compass,dotX-12,y+421,HitSlop,HitSlop);
                else Box(dotX-4,y+429,8,8,use.Contains(Event.current.mousePosition)?Gold:Mist,4);
                if(Hit(use))CycleTrack(i-track);
            }
        }

        void CourseArrow(float x,float y,int delta)
        {
            Rect use=new(x,y,50,50);
            // On hover the arrow grows 2 pixels on every side, keeping its center fixed.
            float grow=use.Contains(Event.current.mousePosition)?2:0;
            Stamp(delta<0?previousCourse:nextCourse,x-grow,y-grow,50+grow*2,50+grow*2);
            if(Hit(use))CycleTrack(delta);
        }

        void BeginSolo()
        {
            // The selection index is cast straight to Mode. The chosen heat count is applied only
            // if the resulting mode is GrandPrix.
            choosing=false;race.Party.SelectMode((Mode)selection);
            if(race.Party.Mode==Mode.GrandPrix) race.Party.Heats=prixHeats;
            StartRace();
        }

        void RotateRules()
        {
            Party party=race.Party;
            // Grand Prix at 3 heats first steps to 5 heats without changing mode. After that the
            // cycle runs Race, GrandPrix, Afloat, Treasure, Battle, Chaos, and any other mode
            // returns to Race.
            if(party.Mode==Mode.GrandPrix && party.Heats==3){party.Heats=5;return;}
            party.SelectMode(party.Mode switch
            {
                Mode.Race=>Mode.GrandPrix,Mode.GrandPrix=>Mode.Afloat,Mode.Afloat=>Mode.Treasure,
                Mode.Treasure=>Mode.Battle,Mode.Battle=>Mode.Chaos,_=>Mode.Race
            });
            race.RefreshBarrels();
        }

        void ModeGuide()
        {
            // A null display means no plaque is drawn this frame.
            string display=null;
            if(Trial) display=oldBest>0?$"Best   {oldBest:F2} s":"Set a personal best";
            else if(race.Heist)
            {
                int held=race.HeldPrize(Local);
                int banking=race.BankTicks[Owner];
                // Banking takes priority, showing the time left to 120 ticks: 60 ticks banked
                // shows 1.0s. Then come a held prize, cargo, swimming, steering (no hint),
                // standing on deck, and finally searching for a chest. Key names are left blank in
                // touch mode.
                display=banking>0?$"Banking gold    {(120-banking)*(1F/60):F1}s":held>=0?$"{Race.Values[held]} gold   /   {(TouchMode?"":gamepad?"LS":"F")} Throw before water":Boat.Cargo?$"Hold  {race.Load(Owner,4)}/2    /    Return to harbour":
                    race.Swimming(Me)?$"{(TouchMode?"":gamepad?"A":"Space")}   Climb beside a rope ladder":
                    Me.Driving?null:Me.Grounded?$"{(TouchMode?"":gamepad?"A":"Space")}   Jump over the rail":"Find a chest on shore";
            }
            else if(race.Battle)
            {
                // A grounded player is judged by the deck they stand on; otherwise by their own
                // boat.
                var shelter=Me.Grounded?race.Ships[Me.Deck]:Boat;
                display=Boat.FuseTicks>0?$"Fuse!   {Boat.FuseTicks*(1F/60):F1}s   /   Put out on deck":
                    shelter.FuseTicks>0?$"Fuse lit   /   {shelter.FuseTicks*(1F/60):F1}s":
                    shelter.PrimeTicks>0?"Lighting fuse   /   Stay near mast":
                    Me.Grounded && Me.Deck!=Owner?"Light a fuse near the mast":"Hits +1     /     Sabotage +3";
            }
            else if(race.Party.Mode==Mode.Afloat) display=(Boat.P-Race.ArenaCenter).Length()>race.SafeRadius?"Taking water! Return to the circle":$"Safe radius    {race.SafeRadius:F0} m";
            else if(race.Party.Mode==Mode.Chaos) display=$"{(race.Frenzy switch{Frenzy.Rush=>"Speed surge",Frenzy.Moon=>"Moon jumps",Frenzy.Vortex=>"Whirlpools",Frenzy.Ghost=>"Ghost fleet",_=>"Chaos"})}    {Mathf.CeilToInt(race.FrenzyLeft)} s";
            if(display!=null)
            {
                Stamp(plaque,width/2-166,18,332,39);
                Heading(width/2-162,18,324,39,display,18,Gold,TextAnchor.MiddleCenter);
                // While banking, a bar fills in proportion to BankTicks over 120.
                if(race.Heist&&race.BankTicks[Owner]>0)
                {
                    Box(width/2-148,52,296,5,Ink);Box(width/2-148,52,296*race.BankTicks[Owner]/120F,5,Gold);
                }
            }
            // Courses outside the arena also get the course guide, whether or not a plaque was
            // drawn.
            if(!race.Arena) CourseGuide();
        }

        void TimeCard()
        {
            float left=width/2-276,top=height/2-237;
            Stamp(chart,left-30,top,612,474);
            Heading(left,top+25,552,52,record?"Personal best!":"Time trial",36,Gold,TextAnchor.MiddleCenter);
            Text(left,top+80,552,35,Tracks.Names[race.Track],20,Mist,TextAnchor.MiddleCenter,true);
            // A finish time of zero or less is treated as not finishing.
            Heading(left,top+122,552,84,Boat.Finish>0?$"{Boat.Finish:F2} s":"Time’s up",48,Paper,TextAnchor.MiddleCenter);
            string difference=oldBest>0?$"Previous best    {oldBest:F2} s":record?"Ghost saved":"Finish to set your first time";
            Text(left,top+217,552,40,difference,20,Sea,TextAnchor.MiddleCenter,true);
            ShowAwards(left,top+265,552);
            if(Button(left,top+388,266,"Try again",true))StartRace();
            if(Button(left+280,top+388,272,"Main menu",false))Home(null);
        }

        /// <summary>
        /// A non-negative returnSeat means a lost connection is being rejoined.
        /// </summary>
        bool Returning=>returnSeat>=0;
        /// <summary>
        /// With a relay, readiness is the relay's own flag. Without one, a party counts as ready
        /// when there is no LAN session or the LAN session has been given a local seat.
        /// </summary>
        bool PartyReady=>relay?.Ready??(lan==null||lan.Local>=0);

        bool CanWatch(int id) => race.Contestant(id)&&!race.Ships[id].Out&&race.Ships[id].Finish<=0;
        bool Spectating=>watched>=0&&(Boat.Finish>0||Boat.Out)&&!race.Done&&!race.Lobby;

        void Disconnect()
        {
            // lan is the relay's Game when a relay exists, so only the relay is disposed in that
            // case.
            if(relay!=null) relay.Dispose(); else lan?.Dispose();
            relay=null;lan=null;watched=-1;returnSeat=lastSeat=-1;ticket=null;attempts=spectatorCamera=0;
        }

        void Connect(bool host,bool mate=false,bool quick=false)
        {
            // Invite checks apply only to fresh online connections; a rejoin skips them and reuses
            // its saved address and code.
            if(online&&!Returning)
            {
                if(!RelaySession.ValidEndpoint(relayAddress,true)){pasteMessage="Paste a full invite or enter the organiser's relay address.";return;}
                if(!host&&!quick&&!RelayWire.ValidCode(RelaySession.NormalizeCode(invite))){pasteMessage="Enter the 12-character code from your host.";return;}
            }
            displayName=Lan.CleanName(displayName??PlayerPrefs.GetString("CrewName",""));
            // The cleaned name is saved to PlayerPrefs unless checking is set.
            if(!checking)PlayerPrefs.SetString("CrewName",displayName);
            lanMenu=addressFocused=false;error=null;
            if(online)
            {
                relay=new RelaySession();lan=relay.Game;lan.PlayerName=displayName;lan.JoinInProgress=true;
                lan.Style=profile.Style;lan.PreferredShip=preferredShip;lan.RequestedTicket=ticket;
                // A rejoin resumes the old seat with its ticket only for addresses starting with
                // "ws", compared case-insensitively. Other addresses fall through to a normal
                // quick join, host or join.
                if(Returning&&relayAddress.StartsWith("ws",StringComparison.OrdinalIgnoreCase)){relay.Resume(relayAddress,invite,returnSeat,ticket);return;}
                if(quick){relay.QuickJoin(relayAddress);return;}
                if(host)relay.Host(relayAddress);else relay.Join(relayAddress,invite,mate);return;
            }
            lan=new Lan {JoinInProgress=true,PlayerName=displayName,Style=profile.Style,PreferredShip=preferredShip,RequestedTicket=ticket};
            // Hosting records this machine's LAN address, which LanAddress finds.
            if(host){localAddress=LanAddress();lan.Host();}else lan.Join(address.Trim(),mate);
        }

        /// <summary>
        /// Returns true while it controls the screen (rejoining, or having gone home) and false
        /// during normal play.
        /// </summary>
        bool RecoverConnection(Keyboard kb,Gamepad pad)
        {
            if(lan==null)return false;
            string failure=relay?.Error??lan.Error;
            // A healthy, ready session ends any rejoin and stores the current seat for a later
            // return.
            if(failure==null&&PartyReady)
            {
                if(Returning)
                {
                    seenRound=-1;latched=false;
                }
                if(lastSeat<0)
                {
                    // lastSeat below zero marks the first successful connection, so a matched
                    // relay's code becomes the invite.
                    if(relay?.Matching??false)invite=relay.Code;
                }
                // Joining a race that is already over records its round, clears rewards and shows
                // the table only for a draw.
                if(lastSeat<0 && race.Done){recorded=race.Round;profile.LastGold=0;rewards="";showTable=race.Draw;}
                lastSeat=lan.Local;returnSeat=-1;ticket=null;attempts=0;return false;
            }
            float now=Time.unscaledTime;
            if(!Returning)
            {
                if(failure==null)return false;
                // Failures go home when no seat was ever held or the session cannot return. They
                // also go home for a LAN session, with no relay, that is in the lobby or finished.
                // Only the relay can rejoin in those states.
                if(lastSeat<0||((race.Lobby||race.Done)&&relay==null||!lan.CanReturn)){Home(failure);return true;}
                // A rejoin window opens: 24 seconds in total, with the first retry after half a
                // second. Inputs are cleared and the cursor is freed.
                returnSeat=lastSeat;ticket=lan.ReturnTicket;deadline=now+24;retryAt=now+.5F;
                Array.Clear(inputs,0,inputs.Length);StopRumble();
                Cursor.lockState=CursorLockMode.None;Cursor.visible=true;
            }
            if(Tap(kb?.escapeKey)||Tap(pad?.buttonEast))Home(null);
            else if(now>=deadline||(failure!=null&&attempts>=6))Home("Could not rejoin. The host may have left.");
            else if(failure!=null&&now>=retryAt)
            {
                if(relay!=null)relay.Dispose();else lan.Dispose();
                // Each failed attempt waits one second longer than the last, capped at 5: after
                // attempt 1 the wait is 2s, after attempt 4 it is 5s. Six failures or the deadline
                // end the rejoin.
                attempts++;retryAt=now+Mathf.Min(5,attempts+1);
                // Seats 4 and above reconnect with mate set.
                Connect(false,returnSeat>=4);
            }
            return true;
        }

        void ReconnectPanel()
        {
            float left=width/2-237,top=height/2-120;
            Backdrop(new Color(.01F,.06F,.12F,.47F));
            Stamp(chart,left,top,474,240);
            Stamp(wheel,left+207,top-27,60,60);
            Heading(left,top+37,474,52,$"Rejoining {Names[Owner]}",29,Gold,TextAnchor.MiddleCenter);
            Text(left,top+94,474,27,"Connection lost. Your crew is still sailing.",17,Paper,TextAnchor.MiddleCenter,true);
            // The countdown rounds the time left up to whole seconds.
            Text(left,top+122,474,24,$"Retrying for {Mathf.CeilToInt(deadline-Time.unscaledTime)}s",15,Sea,TextAnchor.MiddleCenter,true);
            if(Button(left+117,top+162,240,"Leave race",false))Home(null);
        }

        /// <summary>
        /// Returns the first IPv4, non-loopback address on an up interface that has a default
        /// gateway. Failing that, it returns the first such address seen anywhere, and null if
        /// there is none or the lookup throws.
        /// </summary>
        static string LanAddress()
        {
            try
            {
                string lonely=null;
                foreach(NetworkInterface net in NetworkInterface.GetAllNetworkInterfaces())
                    if(net.OperationalStatus==OperationalStatus.Up)
                    {
                        IPInterfaceProperties props=net.GetIPProperties();
                        foreach(UnicastIPAddressInformation u in props.UnicastAddresses)
                        {
                            System.Net.IPAddress ip=u.Address;
                            if(ip.AddressFamily==AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                            {
                                // A default gateway identifies the real LAN choice.
                                if(props.GatewayAddresses.Count>0) return ip.ToString();
                                lonely??=ip.ToString();
                            }
                        }
                    }
                return lonely;
            }
            catch(Exception){return null;}
        }

        void PasteInvite()
        {
            // Splitting on null separators breaks the clipboard text on any whitespace and drops
            // empty pieces.
            string[] words=GUIUtility.systemCopyBuffer.Trim().Split((char[])null,StringSplitOptions.RemoveEmptyEntries);
            // This message stays when the clipboard matches neither form, because that case
            // returns early.
            pasteMessage="Use a room invite or LAN address.";
            // A single IPv4 address switches to LAN mode.
            if(words.Length==1&&IPAddress.TryParse(words[0],out System.Net.IPAddress ipv4)&&ipv4.AddressFamily==AddressFamily.InterNetwork)
            {
                online=false;address=ipv4.ToString();
            }
            else if((words.Length==1||words.Length==2)&&(words.Length==1||RelaySession.ValidEndpoint(words[0],true))&&RelayWire.ValidCode(RelaySession.NormalizeCode(words[^1])))
            {
                online=true;invite=RelaySession.NormalizeCode(words[^1]);
                if(words.Length==2)relayAddress=words[0];
            }
            else return;
            GUI.FocusControl(null);
            // An online invite without a relay address still asks for the full invite.
            pasteMessage=online&&relayAddress.Length==0?"Ask the host for the full invite with the relay address.":"Invite filled in. Pick your role.";
        }
    }
}
