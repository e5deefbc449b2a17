/*
 * Drives the built game scene frame by frame and checks what the scripts do. The constructor sends
 * console output into a writer so printed "sound ..." lines can be searched, resets the engine,
 * seeds the random generator with 1 and builds the scene, keeping its level script. Run holds keys
 * and steps frames, StartGame steps until a "Player" object exists, and EnemyWave builds on
 * StartGame by clearing the first wave. Parallel runs are turned off because every test shares the
 * engine, the console and static state such as Time.timeScale.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test runs the example's scene with the engine's frame step and keys, one job of shared/JOBS.md first.
public class GameTests
{
    /// <summary>
    /// Level script returned by GameScene.Build; tests read its bad_guys list and call BadGuyDied
    /// and FindClosestCar on it directly.
    /// </summary>
    private readonly LevelScript level;
    /// <summary>
    /// Collects all console text written after the constructor, so assertions like Contains("sound
    /// splat") see output from every frame of the test so far.
    /// </summary>
    private readonly StringWriter sounds = new StringWriter();

    /// <summary>
    /// xUnit makes a new instance for each test, so every test starts from a reset engine, seed 1
    /// and a freshly built scene.
    /// </summary>
    public GameTests()
    {
        // Redirected before Build, so anything printed while the scene is built also lands in
        // sounds.
        Console.SetOut(sounds);
        Engine.Reset();
        UnityEngine.Random.InitState(1);
        level = GameScene.Build();
    }

    /// <summary>
    /// Input.Hold is called once and the keys stay held for all the frames. Run(50, "w") holds w
    /// for 50 steps, and Run(1) passes an empty key list.
    /// </summary>
    private static void Run(int frames, params string[] keys)
    {
        Input.Hold(keys);
        for (int i = 0; i < frames; i++)
        {
            Engine.Step();
        }
    }

    private static CarScript Car(string name) => GameObject.Find(name).GetComponent<CarScript>();

    /// <summary>
    /// Matches exact names, so spawned copies are counted by their "(Clone)" names, e.g.
    /// Count("MuzzleFlash(Clone)").
    /// </summary>
    private static int Count(string name) => Object.FindObjectsOfType<Transform>().Count(t => t.name == name);

    /// <summary>
    /// ArrayList.ToArray copies the list, so loops over Bugs keep working while Die removes entries
    /// from bad_guys.
    /// </summary>
    private GameObject[] Bugs => level.bad_guys.ToArray().Cast<GameObject>().ToArray();

    /// <summary>
    /// Kept as a field so a second StartGame call continues the count and returns at once once
    /// Player exists; the title test checks it lands between 200 and 600.
    /// </summary>
    private int frames_to_game;

    private CarScript StartGame()
    {
        // The 1000-frame cap ends the loop even if no Player ever appears; the GameObject bool
        // test is false for a missing object.
        for (; frames_to_game < 1000 && !GameObject.Find("Player"); frames_to_game++)
        {
            Engine.Step();
        }
        // One more frame runs with the Player present before the test acts on it.
        Run(1);
        return Car("Player");
    }

    // Kills the first wave of five, so the wave of ten brings an enemy engine; its bugs are left without a target.
    private CarScript EnemyWave()
    {
        StartGame();
        foreach (GameObject bug in Bugs)
        {
            bug.GetComponent<RoboBugScript>().Die(new Vector3(0, 0, 0));
        }
        // With bad_guys empty, the next wave appears after a single frame, as the ramming test
        // shows going from 0 to 10.
        Run(1);
        foreach (GameObject bug in Bugs)
        {
            bug.GetComponent<RoboBugScript>().target = null;
        }
        return Car("Enemy");
    }

    [Fact]
    public void Title_fades_in_then_a_new_game_starts_by_itself()
    {
        // After 100 title frames, the background red lies in 0.5–1, the title text alpha is still
        // under 0.1, and no Player exists yet.
        Run(100);
        GUITexture background = GameObject.Find("TitleBackground(Clone)").GetComponent<GUITexture>();
        Assert.InRange(background.color.r, 0.5f, 1f);
        Assert.True(GameObject.Find("TitleText(Clone)").GetComponent<GUITexture>().color.a < 0.1f);
        Assert.False(GameObject.Find("Player"));

        StartGame();
        Assert.InRange(frames_to_game, 200, 600);
        Assert.True(GameObject.Find("Player") && GameObject.Find("Car") && GameObject.Find("Car2") && GameObject.Find("HUD(Clone)"));
        Assert.Equal(5, level.bad_guys.length);
    }

    [Fact]
    public void Driving_speeds_the_engine_with_w_turns_it_with_a_and_slows_it_with_s()
    {
        CarScript player = StartGame();
        Vector3 start = player.position;
        // Fifty frames of w bring movement_speed to 1 and move x more than 0.4, with the transform
        // tracking the car's own position field.
        Run(50, "w");
        Assert.Equal(1f, player.movement_speed, 2);
        Assert.True(player.position.x - start.x > 0.4f);
        Assert.Equal(player.transform.position.x, player.position.x, 3);

        Run(50, "w", "a");
        Assert.True((player.rotation * new Vector3(1, 0, 0)).y > 0.2f);
        Run(300, "w");
        // Another 300 frames of w cap the speed at max_speed, and 50 frames of s then lower it by
        // exactly 1.
        Assert.Equal(player.max_speed, player.movement_speed);
        Run(50, "s");
        Assert.Equal(player.max_speed - 1, player.movement_speed, 2);

        player.damage = 0.5f;
        Run(1);
        Renderer body = GameObject.Find("SteamEngineBody").GetComponent<Renderer>();
        // Green follows (1 - heat) * (1 - damage * 0.5); with heat 0 and damage 0.5 that is 1 *
        // 0.75 = 0.75.
        Assert.Equal((1 - player.heat) * (1 - player.damage * 0.5f), body.material.color.g, 3);
        Vector3 shadow = GameObject.Find("Shadow(Clone)").transform.position;
        Assert.True((shadow - player.position).magnitude < 0.3f);
    }

    [Fact]
    public void A_broadside_fires_six_balls_to_one_side_once_each_half_second()
    {
        CarScript player = StartGame();
        Run(50, "w");
        // q fires six balls toward +y, each with y velocity above 4 and x velocity equal to the
        // car's velocity plus drive_velocity.
        Run(1, "q");
        CannonBallScript[] balls = Object.FindObjectsOfType<CannonBallScript>();
        Assert.Equal(6, balls.Length);
        Assert.All(balls, b => Assert.True(b.velocity.y > 4));
        Assert.All(balls, b => Assert.Equal((player.velocity + player.drive_velocity).x, b.velocity.x, 1));
        Assert.Equal(6, Count("MuzzleFlash(Clone)"));
        Assert.Contains("sound shot", sounds.ToString());

        // After only 10 more frames neither q nor e adds balls, so the count stays six.
        Run(10);
        Run(1, "q");
        Run(1, "e");
        Assert.Equal(6, Object.FindObjectsOfType<CannonBallScript>().Length);
        Run(20);
        // Twenty frames later e fires six balls with y velocity below -4, the side opposite q.
        Run(1, "e");
        Assert.Equal(6, Object.FindObjectsOfType<CannonBallScript>().Count(b => b.velocity.y < -4));
    }

    [Fact]
    public void Cannonballs_fall_and_push_and_damage_the_car_they_meet()
    {
        CarScript player = StartGame();
        CarScript car = Car("Car");
        // Puts the car 2 units to +y and 0.3 ahead in x, in the path of a q broadside.
        car.position = player.position + new Vector3(0.3f, 2, 0);
        Run(1);
        Run(1, "q");
        CannonBallScript ball = Object.FindObjectsOfType<CannonBallScript>()[0];
        float height = ball.transform.position.z;
        Run(10);
        // The ball's z value is expected to grow over its first ten frames.
        Assert.True(ball.transform.position.z > height);
        // A renderer sits within 1e-4 of GetShadowPos, so the ball's shadow follows that point.
        Assert.Contains(Object.FindObjectsOfType<Renderer>(), r => (r.transform.position - ball.GetShadowPos()).magnitude < 1e-4f);

        Run(20);
        // The hit car takes more than 0.1 damage, moves toward +y, and spawns Impact effects; 100
        // frames later no balls remain.
        Assert.True(car.damage > 0.1f);
        Assert.True(car.velocity.y > 0);
        Assert.True(Count("Impact(Clone)") > 0);
        Run(100);
        Assert.Empty(Object.FindObjectsOfType<CannonBallScript>());
    }

    [Fact]
    public void The_engine_reversing_onto_a_free_car_couples_it_and_it_follows_and_fires()
    {
        CarScript player = StartGame();
        CarScript car = Car("Car");
        // The car sits 2.1 behind in x; 60 frames of s couple it, linking prev_car and next_car
        // both ways and handing it to the player.
        car.position = player.position - new Vector3(2.1f, 0, 0);
        Run(60, "s");
        Assert.Equal(car.gameObject, player.prev_car);
        Assert.Equal(player.gameObject, car.next_car);
        Assert.True(car.player_controlled);

        Run(200, "w");
        // Once coupled, the car trails the engine at a distance of 1.5 to 2.1 under w.
        Assert.InRange((player.position - car.position).magnitude, 1.5f, 2.1f);
        Run(20);
        Run(1, "q");
        // Twelve balls means both coupled cars fire six each.
        Assert.Equal(12, Object.FindObjectsOfType<CannonBallScript>().Length);
    }

    [Fact]
    public void Cars_alongside_push_apart_and_couple_only_end_to_end()
    {
        CarScript player = StartGame();
        CarScript car = Car("Car");
        // A side offset of 0.5 overlaps the cars; 30 frames push them more than 0.7 apart without
        // setting either link.
        car.position = player.position + new Vector3(0, 0.5f, 0);
        Run(30);
        Assert.True((car.position - player.position).magnitude > 0.7f);
        Assert.False(player.prev_car);
        Assert.False(car.next_car);
    }

    [Fact]
    public void Bugs_spawn_round_the_player_walk_at_it_and_keep_off()
    {
        CarScript player = StartGame();
        // Bugs spawn 5 to 10 units away; the 0.01 above 10 allows for rounding.
        Assert.All(Bugs, b => Assert.InRange((b.transform.position - player.transform.position).magnitude, 5f, 10.01f));
        Run(100);
        Assert.All(Bugs, b => Assert.True(b.GetComponent<Animation>()["walk"].speed > 0.5f));
        Run(280);
        // After 380 frames every bug stands 2 to 3 units from the player.
        Assert.All(Bugs, b => Assert.InRange((b.transform.position - player.transform.position).magnitude, 2f, 3f));
    }

    [Fact]
    public void Heat_cools_off_and_a_near_bug_facing_the_player_heats_it_with_fire()
    {
        CarScript player = StartGame();
        player.heat = 0.5f;
        Run(50);
        // Heat falls from 0.5 to 0.2 over 50 frames, a drop of 0.3.
        Assert.Equal(0.2f, player.heat, 2);

        Run(250);
        // After 250 more frames a Flamethrower exists, heat is back above 0.2, and the body green
        // is under 0.9.
        Assert.True(Count("Flamethrower(Clone)") > 0);
        Assert.True(player.heat > 0.2f);
        Assert.True(GameObject.Find("SteamEngineBody").GetComponent<Renderer>().material.color.g < 0.9f);
    }

    [Fact]
    public void Bugs_die_by_cannonball_or_ramming_and_the_last_death_brings_the_next_wave()
    {
        CarScript player = StartGame();
        GameObject rammed = Bugs[1];
        // A bug 0.8 ahead in x is gone after one frame, removed from bad_guys, with a splat sound
        // and Explode effects.
        rammed.transform.position = player.transform.position + new Vector3(0.8f, 0, 0);
        Run(1);
        Assert.False(rammed);
        Assert.DoesNotContain(rammed, Bugs);
        Assert.Contains("sound splat", sounds.ToString());
        Assert.True(Count("Explode(Clone)") > 0);

        GameObject shot = Bugs[2];
        // A bug at (0.3, 1.5) from the player lies in the broadside path; it is gone within 11
        // frames, leaving 3 of the 5.
        shot.transform.position = player.transform.position + new Vector3(0.3f, 1.5f, 0);
        Run(1, "q");
        Run(10);
        Assert.False(shot);
        Assert.Equal(3, level.bad_guys.length);

        foreach (GameObject bug in Bugs)
        {
            bug.GetComponent<RoboBugScript>().Die(new Vector3(0, 0, 0));
        }
        // Die empties bad_guys at once, and one frame later the wave of ten is in place.
        Assert.Equal(0, level.bad_guys.length);
        Run(1);
        Assert.Equal(10, level.bad_guys.length);
    }

    [Fact]
    public void A_bug_not_in_the_wave_leaves_the_wave_as_it_is()
    {
        StartGame();
        // Passing an object that is not in bad_guys leaves the count at 5.
        level.BadGuyDied(GameObject.Find("Car"));
        Assert.Equal(5, level.bad_guys.length);
    }

    [Fact]
    public void An_enemy_engine_chases_the_player_circles_near_and_fires()
    {
        CarScript enemy = EnemyWave();
        CarScript player = Car("Player");
        Assert.Equal(player.gameObject, enemy.target);
        Assert.Equal(10, level.bad_guys.length);
        float nearest = float.MaxValue;
        float damage = 0;
        // Runs up to 750 frames, stopping early if the player is destroyed. Heat is zeroed before
        // each frame, while the nearest approach and the highest damage are recorded.
        for (int i = 0; i < 750 && !player.destroyed; i++)
        {
            player.heat = 0;
            Run(1);
            nearest = Mathf.Min(nearest, (enemy.position - player.position).magnitude);
            damage = Mathf.Max(damage, player.damage);
        }
        Assert.True(nearest < 5);
        Assert.Contains("sound shot", sounds.ToString());
        Assert.True(damage > 0);
    }

    [Fact]
    public void A_wrecked_car_explodes_and_the_last_enemy_engine_brings_victory()
    {
        CarScript enemy = EnemyWave();
        // Damage(1) wrecks the car at once with an explode sound, but no victory while an enemy
        // engine remains.
        Car("Car").Damage(1);
        Assert.True(Car("Car").destroyed);
        Assert.Contains("sound explode", sounds.ToString());
        Assert.DoesNotContain("sound victory", sounds.ToString());

        // Wrecking the last enemy engine prints victory at once; a frame later two Splode objects
        // exist, and the music volume then falls by over 0.5 within 100 frames.
        enemy.Damage(1);
        Assert.Contains("sound victory", sounds.ToString());
        Run(1);
        Assert.Equal(2, Count("Splode(Clone)"));
        AudioSource music = GameObject.Find("Main Camera").GetComponent<AudioSource>();
        float volume = music.volume;
        Run(100);
        Assert.True(music.volume < volume - 0.5f);
    }

    [Theory]
    [InlineData(true, "CrewFireDead(Clone)")]
    [InlineData(false, "CrewKODead(Clone)")]
    public void The_crew_dies_by_heat_or_damage_and_a_new_game_follows(bool burnt, string death_layer)
    {
        CarScript player = StartGame();
        if (burnt)
        {
            // Heat(10) covers the burnt case and Damage(1) the other; the inline data names the
            // death layer expected for each.
            player.Heat(10);
        }
        else
        {
            player.Damage(1);
        }
        Run(100);
        Assert.Contains("sound gameover", sounds.ToString());
        Assert.True(GameObject.Find(death_layer));
        // Exactly one of the two death layers exists, never both.
        Assert.Equal(1, Count("CrewFireDead(Clone)") + Count("CrewKODead(Clone)"));
        Assert.InRange(GameObject.Find("Blackout(Clone)").GetComponent<GUITexture>().color.a, 0.3f, 0.9f);

        Run(100);
        // The old player object is gone, a new intact Player exists, and the first wave of five is
        // back.
        Assert.False(player);
        Assert.False(Car("Player").destroyed);
        Assert.Equal(5, level.bad_guys.length);
    }

    [Fact]
    public void The_HUD_dials_layers_and_indicator_follow_the_player()
    {
        CarScript player = StartGame();
        player.heat = 0.8f;
        player.Damage(0.1f);
        Run(1);
        // Takes the second Dial(Clone) as the heat dial, so this depends on the order
        // FindObjectsOfType returns.
        GUITexture heat_dial = Object.FindObjectsOfType<GUITexture>().Where(l => l.name == "Dial(Clone)").ElementAt(1);
        Assert.Equal("dial_four", heat_dial.texture.name);
        Assert.Equal(new Rect(128, 0, -128, 56), heat_dial.pixelInset);
        // At heat 0.8 the fire layers show and the cringe layer does not; at heat 0 another 0.1 of
        // damage brings the cringe layer.
        Assert.True(GameObject.Find("Fire(Clone)") && GameObject.Find("CrewFire(Clone)"));
        Assert.False(GameObject.Find("CrewCringe(Clone)"));
        player.heat = 0;
        player.Damage(0.1f);
        Run(1);
        Assert.True(GameObject.Find("CrewCringe(Clone)"));
        Assert.False(GameObject.Find("Indicator(Clone)"));

        // With both free cars 30 and 35 units away, an indicator appears within two frames.
        Car("Car").position = player.position + new Vector3(30, 0, 0);
        Car("Car2").position = player.position + new Vector3(35, 0, 0);
        Run(2);
        Assert.StartsWith("indicator_frame", GameObject.Find("Indicator(Clone)").GetComponent<GUITexture>().texture.name);
    }

    [Fact]
    public void Keys_switch_cameras_slow_motion_and_pause_and_the_music_rises()
    {
        CarScript player = StartGame();
        Assert.Equal(1f, GameObject.Find("Main Camera").GetComponent<AudioSource>().volume);
        Transform game_camera = GameObject.Find("Game Camera").transform;
        Run(2, "1");
        // Camera key 1 puts the camera exactly 6 units from the player.
        Assert.Equal(6f, (game_camera.position - player.transform.position).magnitude, 3);
        Run(2, "2");
        Vector3 orbit = game_camera.position;
        // Holding 2 with the extra arguments 60 and 0 for one step moves the orbit camera more
        // than 0.5.
        Input.Hold(new[] { "2" }, 60, 0);
        Engine.Step();
        Assert.True((game_camera.position - orbit).magnitude > 0.5f);
        Run(100, "3");
        // After 100 frames of key 3 the camera is 4.9 to 5.4 units from the player.
        Assert.InRange((game_camera.position - player.transform.position).magnitude, 4.9f, 5.4f);

        // Tab sets timeScale to 0.1 and escape to 0. The keyless frame separates the two escape
        // presses, and the second press restores 0.1, not 1.
        Run(1, "tab");
        Assert.Equal(0.1f, Time.timeScale);
        Run(1, "escape");
        Assert.Equal(0f, Time.timeScale);
        Run(1);
        Run(1, "escape");
        Assert.Equal(0.1f, Time.timeScale);
    }

    [Fact]
    public void Effects_drift_by_their_velocity_and_vanish_after_their_lifetime()
    {
        StartGame();
        GameObject bug = Bugs[0];
        Vector3 where = bug.transform.position;
        bug.GetComponent<RoboBugScript>().Die(new Vector3(10, 0, 0));
        Run(10);
        // Die with (10, 0, 0) makes the fastest Explode drift 1 unit in x over 10 frames, and 50
        // frames later all of them are gone.
        Assert.Equal(1f, Object.FindObjectsOfType<CleanUpSelf>().Where(e => e.name == "Explode(Clone)").Max(e => e.transform.position.x - where.x), 2);
        Run(50);
        Assert.Equal(0, Count("Explode(Clone)"));
    }

    [Fact]
    public void The_placed_bad_guy_walks_to_its_target_and_a_cannonball_kills_it()
    {
        GameObject bad_guy = GameObject.Find("Bad Guy");
        Run(50);
        // The placed Bad Guy walks before any game starts, ending about 5 units from the origin
        // after 50 frames.
        Assert.Equal(5f, bad_guy.transform.position.magnitude, 1);

        CarScript player = StartGame();
        // Puts the player 3.5 below and 0.3 behind the bad guy, so holding q for 40 frames lands a
        // ball on it.
        player.position = bad_guy.transform.position - new Vector3(0.3f, 3.5f, 0);
        Run(1);
        Run(40, "q");
        Assert.False(bad_guy);
        Assert.Contains("sound splat", sounds.ToString());
    }

    [Fact]
    public void The_closest_free_car_leaves_out_engines_wrecks_and_coupled_cars()
    {
        CarScript player = StartGame();
        CarScript car = Car("Car");
        // From the player's position the answer is Car; once Car is destroyed it is Car2; once
        // Car2 has a next_car nothing free is left, so the result is null.
        Assert.Equal(car.gameObject, level.FindClosestCar(player.position));
        car.destroyed = true;
        Assert.Equal("Car2", level.FindClosestCar(car.position).name);
        Car("Car2").next_car = car.gameObject;
        Assert.Null(level.FindClosestCar(car.position));
    }
}
