/*
 * Draws the results banner and runs coroutine self-checks. Each check sets race, boat and crew
 * state directly, queues simulated keyboard or gamepad state through the Input System, then waits
 * real time or frames so the game loop reads that input before Verify records the outcome. A
 * queued key stays held until a default state is queued. Later steps therefore depend on earlier
 * releases. The checks share the race, Boat, Me, camera fields (yaw, pitch, recenter) and inputs,
 * and most restart the race or call Home(null) so the next check starts from a known setup.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using Vec2 = System.Numerics.Vector2;
namespace Regatta
{ public sealed partial class RegattaGame : MonoBehaviour
  {
    /// <summary>
    /// Searches crew indices 0 to 2 for rank 1 and stops at 3 if none has it. For example, ranks
    /// 2,1,3,4 give winner 1. The left label is built from the cup state, the arena flag and
    /// whether the winner finished; a draw replaces the whole label.
    /// </summary>
    void ResultsStrip(float x,float y,float w)
    { int winner=0; while(winner<3&&race.Party.Rank(race,winner)!=1) winner++;
      // More than one heat turns the banner into cup standings instead of a single race result.
      bool cup=race.Party.Heats>1;
      Box(x,y+44,w,51,Ink,7);
      string title=!cup?"Race winner":race.Party.Complete?"Cup champion":"Cup leader";
      // An unfinished winner outside arena play is labelled by distance, since nobody crossed the
      // line.
      if(!cup&&!race.Arena&&race.Ships[winner].Finish<=0) title="Furthest crew";
      Text(x+18,y+44,235,51,race.Draw?"Draw    /    No survivors":title+"    "+Names[winner],17,Gold,TextAnchor.MiddleLeft,true);
      Text(x+256,y+44,w-273,51,race.Arena?ModeNames[(int)race.Party.Mode]:cup?"Points by finish    10  /  6  /  3  /  1":"DNF means the timer ran out.",15,Mist,TextAnchor.MiddleRight,false);
    }
    /// <summary>
    /// The &amp;= means one failed condition leaves rendered false for the rest of the run; passing
    /// checks never reset it.
    /// </summary>
    void Verify(bool condition,string name){ rendered&=condition; Debug.Log("Regatta "+(condition?"PASS":"FAIL")+" "+name); }
    IEnumerator DeckWorkCheck(Keyboard keyboard,Gamepad pad)
    { StartRace(); race.Time=1; Boat.SailDamage=2;
      yield return new WaitForSeconds(.12f);
      // This camera offset only frames the torn sail and is cleared right after the capture.
      yaw=105; recenter=5;
      yield return Frame("TornCanvas",2,null);
      yaw=recenter=0;
      InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.E));
      yield return new WaitForSeconds(.4f);
      InputSystem.QueueStateEvent(keyboard,default(KeyboardState));
      // Places the local pirate at this deck offset from the mast; the V press below must then
      // start a repair in slot 6.
      Me.P=Boat.World(Deck.Mast+new Vec2(-.8f,-.53f));
      yield return new WaitForSeconds(.13f);
      InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.V));
      yield return new WaitForSeconds(.33f);
      Verify(Me.PatchTicks>0&&Me.PatchSlot==6,"begin sail repair");
      yield return Frame("Mending",1,null);
      // V is still held here because the keyboard is not released until the next line. The repair
      // gets this time to bring SailDamage from 2 to 0.
      yield return new WaitForSeconds(1.78f);
      Verify(Boat.SailDamage==0,"finish sail repair");
      InputSystem.QueueStateEvent(keyboard,default(KeyboardState));
      yield return new WaitForSeconds(.55f);
      Boat.SailDamage=1; Me.P=Boat.World(Deck.Mast+new Vec2(.65f,-.75f));
      // Starts the repair from a different mast offset with the D-pad. The verify checks that this
      // does not take the wheel or a station.
      InputSystem.QueueStateEvent(pad,default(GamepadState).WithButton(GamepadButton.DpadLeft,true));
      yield return new WaitForSeconds(.24f);
      Verify(!Me.Driving&&Me.Station<0&&Me.PatchTicks>0,"D-pad repairs without taking helm");
      InputSystem.QueueStateEvent(pad,default(GamepadState));
      // Clears damage so the next stage does not start another repair.
      Boat.SailDamage=0;
      yield return new WaitForSeconds(.55f);
      // The leak stays open while bailing. Water must still fall from .62 to below .55 within
      // about .9 seconds of holding B.
      Boat.Water=.62f; Boat.Leaks=1;
      InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.B));
      yield return new WaitForSeconds(.23f);
      Verify(Me.Bail>0,"bucket action");
      yield return Frame("Bailing",1,null);
      yield return new WaitForSeconds(.66f);
      Verify(Boat.Water<.55f,"manual bail despite open leak");
      InputSystem.QueueStateEvent(keyboard,default(KeyboardState));
      // Restarts the race so the rescue starts from a reset deck.
      StartRace(); race.Time=1;
      // Puts pirate 4 off deck, five units to the side of the boat and below the surface, which
      // CanRescue(0) must accept.
      Pirate mate=race.Pirates[4]; mate.Deck=-1; mate.P=Boat.World(new Vec2(5,0)); mate.Height=-1.8f;
      yield return new WaitForSeconds(.23f);
      Verify(race.CanRescue(0),"lifeline available");
      yield return Frame("Overboard",2,null);
      InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.R));
      yield return new WaitForSeconds(.2f);
      // Driving must stay true, so pulling the mate back aboard must not reset the helm.
      Verify(Me.Rescue>0&&Me.Driving&&mate.Deck==0&&mate.Splash==0,"rescue without resetting helm");
      yield return Frame("Rescue",1,null);
      InputSystem.QueueStateEvent(keyboard,default(KeyboardState));
    }
    IEnumerator PowerCheck(Keyboard keyboard,Gamepad pad)
    { race.Humans=15; StartRace(); race.Time=1;
      Barrel barrel=race.Barrels[0];
      // Sets the boat eleven units short of the first barrel. Holding W for about 1.9 seconds must
      // sail it into the barrel and take its item.
      Boat.P=barrel.P-new Vec2(0,11); Me.P=Boat.World(Course.Wheel);
      yield return Frame("Passing",8,null);
      race.Ships[1].P+=new Vec2(40,0); race.Pirates[1].P=race.Ships[1].World(Course.Wheel);
      yaw=-22; recenter=3;
      yield return Frame("Barrels",8,null);
      InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.W));
      yield return new WaitForSeconds(1.89f);
      Verify(Boat.Item!=Power.None&&barrel.Wait>0,"auto-collect from moving ship");
      yield return Frame("Rolling",2,null);
      yield return new WaitForSeconds(.78f);
      yield return Frame("Pickup",2,null);
      InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.G));
      yield return new WaitForSeconds(.12f);
      Verify(Boat.Item==Power.None,"discard frees shared slot");
      // Gives each Power except None a fresh race, so effects from one item cannot leak into the
      // next.
      foreach(Power power in Enum.GetValues(typeof(Power)))
      { if(power==Power.None) continue;
        race.Humans=15; StartRace(); race.Time=1;
        // Releases anything still held from the last stage so only the press below counts.
        InputSystem.QueueStateEvent(keyboard,default(KeyboardState));
        InputSystem.QueueStateEvent(pad,default(GamepadState));
        Ship rival=race.Ships[1];
        // Parrot needs something to take: afterwards the verify expects the rival's Ghost in our
        // slot and the rival's slot empty.
        if(power==Power.Parrot) rival.Item=Power.Ghost;
        // Timber is judged by Leaks reaching 0, so the hull is given leaks first.
        if(power==Power.Timber) Boat.Leaks=21;
        Boat.Item=power;
        yield return new WaitForSeconds(.11f);
        // Ghost is fired from the right shoulder and every other item from Q, so both bindings are
        // covered.
        if(power==Power.Ghost) InputSystem.QueueStateEvent(pad,default(GamepadState).WithButton(GamepadButton.RightShoulder,true));
        else InputSystem.QueueStateEvent(keyboard,new KeyboardState(Key.Q));
        yield return new WaitForSeconds(.18f);
        bool triggered=Boat.Used==power;
        if(Race.IsCurse(power))
        { Verify(rival.Incoming==power&&rival.Warning>0,"counter window "+power);
          while(rival.Warning>0&&race.Time<3) yield return null;
        }
        // Maps each item to the state it should leave behind. The default arm is false, so an item
        // without a case fails.
        bool effect=power switch
        { Power.Hurricane=>Boat.Hurricane>0&&Boat.Speed>0,
          Power.Ghost=>Boat.Ghost>0,
          Power.Kraken=>rival.Kraken>0,
          Power.Timber=>Boat.Leaks==0,
          Power.Sharks=>rival.Sharks>0&&!race.Pirates[1].Driving,
          Power.Whirlpool=>race.Pools[0].Life>0,
          Power.Boots=>!Me.Driving&&Me.Height>1&&Me.Boots>0,
          Power.Parrot=>Boat.Item==Power.Ghost&&rival.Item==Power.None,
          Power.Fog=>rival.Fog>0,
          Power.Anchor=>rival.Anchor>0,
          Power.Compass=>rival.Compass>0,
          Power.Fish=>Boat.Altitude>0&&fleet.Hull(0).position.y>2,
          Power.Bomb=>race.Bombs[0].Life>0,
          Power.Wave=>race.Waves[0].Life>0,
          _=>false };
        // Both parts must hold: the boat's Used value names this item and its effect is visible.
        Verify(triggered&effect,"activate "+power);
        if(power==Power.Sharks)
        { while(race.Pirates[1].Stun>0) yield return null;
          rival.Item=Power.Sharks; inputs[1].Keys=ActionKey.Item;
          yield return new WaitForSeconds(1.12f);
          Verify(Me.Stun>0&&!Me.Driving&&Me.Grounded&&helm>.9f,"shark hit keeps chase camera steady");
          // Every crew animator must keep its up axis within the .92 dot limit of world up during
          // the stun.
          foreach(Animator crew in fleet.GetComponentsInChildren<Animator>()) Verify(Vector3.Dot(crew.transform.up,Vector3.up)>.92f,"crew stays upright during stun");
          yield return Frame("Brace",1,null);
          yield return new WaitForSeconds(.64f);
          Verify(Me.Stun==0&&race.NearWheel(Local),"recover beside helm");
        }
        if(power==Power.Fog)
        { rival.Item=Power.Fog; inputs[1].Keys=ActionKey.Item;
          yield return new WaitForSeconds(1.02f);
          Verify(Boat.Fog>0,"incoming fog");
        }
        // These camera settings only affect the captured frame.
        if(power==Power.Whirlpool){ yaw=142; recenter=3; pitch=38; }
        if(Boat.Target==1){ yaw=26; recenter=3; pitch=26; }
        if(power==Power.Kraken) yield return new WaitForSeconds(.45f);
        yield return Frame(power.ToString(),3,null);
      }
      InputSystem.QueueStateEvent(keyboard,default(KeyboardState));
      yield return null;
    }
    IEnumerator DiscoveryCheck()
    { race.SelectTrack(0); StartRace(); paused=true;
      Passage hidden=Array.Find(race.Passages,p=>p.Hidden);
      Boat.Gate=hidden.Gate; Boat.P=hidden.P-Vec2.UnitY*40; race.Time=1;
      yield return Frame("HiddenApproach",3,null);
      MeshRenderer marker=GameObject.Find("Smuggler's cave").GetComponent<MeshRenderer>();
      Verify(!marker.enabled&&GameObject.Find("Cave mouth")!=null,"cave blends in before discovery");
      Boat.P+=Vec2.UnitY*10; race.Time=2;
      yield return Frame("HiddenReveal",3,null);
      Verify(marker.enabled,"cave markers reveal on approach");
      race.SelectTrack(3); StartRace(); paused=true; race.Time=0;
      // Two frames let the track-3 scene update before the fountain is looked up.
      yield return null;
      yield return null;
      Transform jet=GameObject.Find("Lava fountain").transform;
      Vector3 summit=jet.position;
      Hazard vent=default; float nearest=float.MaxValue;
      // Picks the eruption hazard nearest the fountain, so the check follows the vent that drives
      // it.
      foreach(Hazard hazard in race.Hazards)
      { float distance=(At(hazard.P,0)-summit).sqrMagnitude;
        if(hazard.Kind==HazardKind.Eruption&&distance<nearest){ nearest=distance; vent=hazard; }
      }
      Boat.P=new Vec2(summit.x+65,summit.z-55); yaw=-49; pitch=5; recenter=10;
      // With Phase(0)=.25 and Period=8, start is 6. The first capture is then at 8.8 and the
      // second at 12.4.
      float start=(1-vent.Phase(0))*vent.Period;
      race.Time=start+.35f*vent.Period;
      yield return Frame("Volcano",3,null);
      Verify(jet.localScale.y>.9f&&vent.Active(race.Time),"summit synchronized with active vent");
      race.Time=start+.8f*vent.Period;
      yield return Frame("VolcanoIdle",3,null);
      Verify(jet.localScale.y<.05f&&!vent.Active(race.Time),"summit settles after eruption");
      Home(null); race.SelectTrack(0);
    }
    IEnumerator RouteCheck()
    { race.Humans=0;
      // Runs a race with no human players on each of the first five tracks.
      for(int index=0;index<5;index++)
      { race.SelectTrack(index); StartRace(); race.Time=0;
        int frames=0; bool captured=false,celebrated=false;
        // Each frame runs up to 60 steps and there are at most 600 frames, so a track gets at most
        // 36000 steps before the verify.
        while(!race.Done&&frames++<600)
        { for(int step=0;step<60&&!race.Done;step++) race.Step(inputs);
          yield return null;
          // Only track 0 captures the finish celebration, once, after a short wait.
          if(index==0&&!celebrated&&Boat.Finish>0){ celebrated=true; yield return new WaitForSeconds(.6f); yield return Frame("Festival",1,null); }
          if(!captured&&race.Ships[0].Gate>=2){ captured=true; yield return Frame("Island"+index,2,null); }
        }
        // Passes only if the frame was captured, the race ended, and every ship has a finish time.
        Verify(captured&&race.Done&&Array.TrueForAll(race.Ships,ship=>ship.Finish>0),"fleet finishes "+Tracks.Names[index]);
      }
      race.SelectTrack(0);
    }
    IEnumerator CareerCheck()
    { wardrobe=true;
      // Captures four style values, each across every outfit slot.
      for(int variant=0;variant<4;variant++)
      { race.Styles[0]=5461*variant;
        for(fitting=0;fitting<Slots.Length;fitting++) yield return Frame($"Look{variant}{fitting}",2,null);
      }
      LeaveWardrobe();
      profile.Style=1365; race.Styles[0]=profile.Style;
      // Sets up a finished win with three repairs. The tiny Remaining value ends the race on the
      // next step, so LogResult records it.
      StartRace(); Boat.Finish=6; Boat.Gate=race.Gates.Length; race.Stats[0].Repairs=3; race.Time=6; race.Remaining=.001f;
      yield return new WaitForSeconds(.12f);
      LogResult();
      // A JSON round trip shows that style, counts and unlocks survive serialization.
      Profile copy=JsonUtility.FromJson<Profile>(JsonUtility.ToJson(profile));
      Verify(copy.Style==1365&&copy.Games==1&&copy.Wins==1&&copy.Repairs==3&&copy.Unlocked(1,2)&&race.Award(1)==0,"profile round trip and carpenter award");
      // Resets the profile so later checks do not inherit these stats.
      profile=new Profile();
      Home(null);
    }
    IEnumerator ObserverCheck()
    { Home(null);
      race.Humans=3; race.Party.SelectMode(Mode.Treasure); race.Party.Begin(race);
      Pirate mate=race.Pirates[1];
      // Sets remote pirate 1 swimming beside the ladder. Its velocity is at right angles to the
      // boat heading.
      mate.Driving=false; mate.Deck=-1; mate.Height=-2.85f;
      mate.P=race.Ladder(0,-1)-Vec2.UnitX*2;
      mate.Yaw=Boat.Yaw+Mathf.PI/2; mate.Velocity=Course.Forward(mate.Yaw)*5;
      race.Time=-20;
      Transform feet=fleet.CrewFeet(1);
      yield return Frame("ObserverSwim",12,feet);
      // Takes the wrist position relative to the feet, so boat motion does not count as a swim
      // stroke.
      Vector3 hand=fleet.RightWrist(1)-feet.position;
      yield return Frame("ObserverStroke",7,feet);
      Verify(race.Swimming(mate)&&Vector3.Distance(hand,fleet.RightWrist(1)-feet.position)>.025f,"remote swim stroke");
      // Runs one step with Jump for pirate 1 and clears the command at once so the jump is not
      // repeated.
      race.Time=0; inputs[1].Keys=ActionKey.Jump; race.Step(inputs); inputs[1]=default(Command);
      race.Time=-20;
      yield return Frame("ObserverLadder",5,feet);
      // The ladder and deck verifies measure height from this starting position: more than one
      // unit up the rungs and two at the deck.
      float low=feet.position.y;
      mate.Mantle=.552f;
      yield return Frame("ObserverRungs",3,feet);
      Verify(mate.LadderSide==-1&&feet.position.y>low+1,"remote ladder ascent");
      mate.Mantle=.14f;
      yield return Frame("ObserverRail",3,feet);
      mate.Mantle=0; mate.LadderSide=0;
      yield return Frame("ObserverDeck",3,feet);
      Verify(mate.Deck==0&&feet.position.y>low+2,"remote deck arrival");
      Home(null);
    }
    IEnumerator ModeCheck()
    { Home(null); race.SelectTrack(0);
      // Runs each listed mode as a solo session and checks every heat finishes.
      foreach(Mode mode in new[]{Mode.GrandPrix,Mode.Afloat,Mode.Treasure,Mode.Battle,Mode.Chaos,Mode.Trial})
      { selection=(int)mode; race.Humans=0; BeginSolo(); race.Time=0;
        Verify(race.Party.Mode==mode,"select "+mode);
        if(race.Heist)
        { yield return null;
          MotionPose rival=motion.Poses[1];
          // Points along the rival's heading, turned from radians into a world direction.
          Vector3 ahead=Quaternion.Euler(0,rival.Heading*Mathf.Rad2Deg,0)*Vector3.right;
          Vector3 eye=At(rival.Hull,1.3f)-ahead*6;
          // The camera boom, six units behind the rival hull, must pull in to within 3 units. 90
          // steps of 1/60 s then run thirty units above it in open air, where the boom must reach
          // more than 11.9 of its 12 units.
          Vector3 boom=FollowBoom(eye,eye+ahead*12,.016f,true);
          Verify(Vector3.Distance(eye,boom)<3,"camera pulls in before a rival hull");
          Vector3 clear=eye+Vector3.up*30;
          for(int i=0;i<90;i++) boom=FollowBoom(clear,clear+ahead*12,1/60f,false);
          Verify(Vector3.Distance(boom,clear)>11.9f,"camera extends in clear water");
          // Resets the boom so the heat loop starts from a known camera state.
          boomLength=0;
        }
        for(int heats=race.Party.Heats,heat=0;heat<heats;heat++)
        { if(heat>0) StartRace();
          bool captured=false,ashore=false,carried=false,aboard=false,swimming=false,banking=false;
          // Allows ten frames past the mode limit. Simulation runs 60 steps per frame but yields
          // only every third frame.
          for(int frame=0;frame<race.Party.Limit+10&&!race.Done;frame++)
          { for(int i=0;i<60&&!race.Done;i++){ race.Step(inputs); RecordTrial(); }
            if(frame%3==0) yield return null;
            if(race.Heist)
            { if(!swimming&&race.Swimming(Me)){ swimming=true; helm=0; yield return Frame("HeistSwim",8,null); }
              if(!banking&&race.BankTicks[Owner]>0){ banking=true; helm=1; yaw=Boat.Yaw*Mathf.Rad2Deg; yield return Frame("HeistBank",6,null); }
              if(!ashore&&race.OnShore(Me)&&!race.Swimming(Me)){ ashore=true; yield return Frame("HeistIsland",2,null); }
              if(!carried&&race.HeldPrize(Local)>=0){ carried=true; yield return Frame("HeistCarry",2,null); }
              if(!aboard&&Boat.Cargo){ aboard=true; yield return Frame("HeistReturn",2,null); }
            }
            // Chaos is captured at 12 seconds and every other mode at 2.
            if(!captured&&heat==0&&race.Time>=(mode==Mode.Chaos?12:2)){ captured=true; yield return Frame("Mode"+mode,2,null); }
          }
          if(race.Heist) Verify(ashore&carried&aboard,"island raid, carry and stow");
          Verify(race.Done&&race.Party.Heat==heat+1,"completed "+mode+" heat "+(heat+1));
        }
        if(mode==Mode.GrandPrix) Verify(race.Party.Complete&&race.Track==2,"three-course Grand Prix");
        if(mode==Mode.Afloat) Verify(race.AliveCount<4,"ships eliminated");
        if(mode==Mode.Treasure) Verify(Array.Exists(race.Ships,ship=>ship.Delivered>0),"treasure delivered");
        if(mode==Mode.Trial)
        { Voyage saved=best[race.Track];
          Verify(record&&saved!=null&&saved.Valid()&&saved.Finish==Boat.Finish,"time trial stores a complete run");
          if(saved!=null)
          { best[race.Track]=JsonUtility.FromJson<Voyage>(JsonUtility.ToJson(saved));
            race.Humans=1; StartRace(); race.Time=1.8f;
            yield return null;
            yaw=28; pitch=36; recenter=2;
            yield return Frame("PersonalBest",5,null);
            Verify(ghostStep>0&&fleet.GhostVisible&&best[race.Track].Valid(),"ghost follows saved clock");
            race.Remaining=.001f;
            yield return new WaitForSeconds(.1f);
            Verify(race.Done&&!record&&best[race.Track].Finish==saved.Finish,"timeout preserves best");
            StartRace(); race.Time=saved.Finish+1; Boat.Finish=race.Time; Boat.Gate=race.Gates.Length; race.Remaining=.001f;
            yield return new WaitForSeconds(.1f);
            Verify(!record&&best[race.Track].Finish==saved.Finish,"slower trial preserves best");
          }
        }
        Home(null); race.SelectTrack(0);
      }
      selection=0;
    }
    IEnumerator QuickJoinCheck()
    { Home(null);
      // Opens the online menu pointed at a relay on this machine.
      online=lanMenu=true; relayAddress="ws://127.0.0.1:8787";
      yield return Frame("QuickJoinMenu",8,null);
      Connect(false,false,true);
      // Uses real time, so the ten-second timeout is not affected by time scale.
      float timeout=Time.realtimeSinceStartup+10;
      while(relay!=null&&!PartyReady&&Time.realtimeSinceStartup<timeout) yield return null;
      Verify(relay!=null&&PartyReady&&relay.PublicRoom&&lan.IsHost,"Quick Join public host "+error);
      // The guest only joins if the host side came up.
      if(relay!=null&&PartyReady&&lan.IsHost)
      { using(RelaySession guest=new RelaySession())
        { Race copy=new Race(); Command[] commands=new Command[8];
          guest.QuickJoin(relayAddress);
          timeout=Time.realtimeSinceStartup+10;
          // Polls and sends an empty command each frame so the guest handshake moves forward.
          while(!guest.Ready&&guest.Error==null&&Time.realtimeSinceStartup<timeout){ guest.Poll(copy,commands); guest.Send(copy,default(Command)); yield return null; }
          // The guest must take slot 1 and see the same room code as the host and the invite.
          Verify(guest.Ready&&guest.Game.Local==1&&guest.Code==relay?.Code&&guest.Code==invite,"Quick Join second skipper "+guest.Error);
          yield return Frame("QuickJoinLobby",8,null);
        }
      }
      // Returns to the menu with online play off so later checks run offline.
      Home(null); online=false;
    }
  }
}
