// The engine's part: builds the scene Unity would load (the Level, its cameras, the placed bad guy and the
// prefabs with their art and sounds as named blank placeholders) and reports what the game shows.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

public static class GameScene
{
    /// <summary>
    /// Must run after Engine.Reset. The Level, both cameras and Bad Guy go straight into the scene,
    /// while every other object here comes from Engine.Prefab, stays out of it and gets no messages
    /// until instantiated. Report looks up Game Camera and Main Camera by name, so renaming either
    /// makes the member access after its Find throw.
    /// </summary>
    public static LevelScript Build()
    {
        GameObject level_object = new GameObject("Level");
        LevelScript level = level_object.AddComponent<LevelScript>();
        new GameObject("Game Camera").AddComponent<Camera>();
        new GameObject("Main Camera").AddComponent<AudioSource>();

        // One shadow prefab serves the cannonball, both cars and the bug; apart from the car
        // bodies, it is the only object given a Renderer.
        GameObject shadow = Engine.Prefab("Shadow");
        shadow.AddComponent<Renderer>();

        GameObject cannonball = Engine.Prefab("CannonBall");
        CannonBallScript ball = cannonball.AddComponent<CannonBallScript>();
        ball.impact_sound = Clip("impact");
        ball.impact_particles = Effect("Impact", 0.5f);
        ball.shadow = shadow;
        ball.gravity = 0.5f;
        // Radii are sphere sizes for the stub physics, where a pair touches while their centres
        // are closer than the sum of the radii: this 0.05 ball and a 0.3 bug touch when under 0.35
        // apart.
        cannonball.AddComponent<Collider>().radius = 0.05f;

        level.steam_engine_object = Car("SteamEngine", true, shadow, cannonball);
        level.steam_car_object = Car("SteamCar", false, shadow, cannonball);

        GameObject bug = Engine.Prefab("RoboBug");
        RoboBugScript bug_script = bug.AddComponent<RoboBugScript>();
        bug_script.splat_sound = Clip("splat");
        bug_script.shadow_prefab = shadow;
        bug_script.explode_particles = Effect("Explode", 1f);
        bug_script.flamethrower_prefab = Effect("Flamethrower", 1f);
        bug.AddComponent<Animation>();
        bug.AddComponent<Collider>().radius = 0.3f;
        level.bad_guy_object = bug;

        level.HUD_layer = Layer("HUD");
        level.HUD_crewfire_layer = Layer("CrewFire");
        level.HUD_crewfire_dead_layer = Layer("CrewFireDead");
        level.HUD_crewko_dead_layer = Layer("CrewKODead");
        level.HUD_crew_cringe_layer = Layer("CrewCringe");
        level.HUD_dial_layer = Layer("Dial");
        level.HUD_fire_layer = Layer("Fire");
        level.HUD_indicator_layer = Layer("Indicator");
        level.title_background = Layer("TitleBackground");
        level.title_elements = Layer("TitleElements");
        level.title_text = Layer("TitleText");
        level.blackout_prefab = Layer("Blackout");
        level.gameover_sound = Clip("gameover");
        level.victory_sound = Clip("victory");
        // Textures are blank named objects; Report shows a texture only by this name.
        level.indicator_frame_one = new Texture { name = "indicator_frame_one" };
        level.indicator_frame_two = new Texture { name = "indicator_frame_two" };
        level.dial_zero = new Texture { name = "dial_zero" };
        level.dial_one = new Texture { name = "dial_one" };
        level.dial_two = new Texture { name = "dial_two" };
        level.dial_three = new Texture { name = "dial_three" };
        level.dial_four = new Texture { name = "dial_four" };

        // Unlike the prefabs, this object is live from the first frame, so it gets Start and
        // Update from then on and GameObject.Find can reach it.
        GameObject bad_guy = new GameObject("Bad Guy");
        bad_guy.transform.position = new Vector3(6, 0, -0.05f);
        BadGuyScript bad_guy_script = bad_guy.AddComponent<BadGuyScript>();
        bad_guy_script.target = level_object;
        bad_guy_script.splat_sound = Clip("splat");
        bad_guy.AddComponent<Collider>().radius = 0.3f;
        return level;
    }

    /// <summary>
    /// Each car is a tagged prefab with a 0.6 collider and a child named after it plus Body, e.g.
    /// SteamEngineBody. The Rigidbody matters because the stub sends OnCollisionEnter only to pairs
    /// in which one side has one, and as built here neither the cannonball nor the bug does.
    /// </summary>
    private static GameObject Car(string name, bool is_engine, GameObject shadow, GameObject cannonball)
    {
        GameObject car = Engine.Prefab(name);
        car.tag = "TrainCar";
        CarScript car_script = car.AddComponent<CarScript>();
        car_script.is_engine = is_engine;
        car_script.steam_sound = Clip("steam");
        car_script.explode_sound = Clip("explode");
        car_script.shadow_prefab = shadow;
        car_script.damage_effect = Effect("DamageSmoke", 3f);
        car_script.splode_effect = Effect("Splode", 3f);
        GunBatteryScript battery = car.AddComponent<GunBatteryScript>();
        battery.muzzleflash = Effect("MuzzleFlash", 0.2f);
        battery.cannonballprefab = cannonball;
        battery.shot_sound = Clip("shot");
        car.AddComponent<Rigidbody>();
        car.AddComponent<Collider>().radius = 0.6f;
        GameObject body = Engine.Prefab(name + "Body");
        body.AddComponent<Renderer>();
        // As a listed child, the body is copied by Engine.Clone with the car and removed along
        // with it on Destroy.
        body.transform.parent = car.transform;
        return car;
    }

    /// <summary>
    /// The lifetime passed in goes to CleanUpSelf: 0.2 for the muzzle flash, 3 for the car smoke
    /// and Splode.
    /// </summary>
    private static GameObject Effect(string name, float lifetime)
    {
        GameObject effect = Engine.Prefab(name);
        effect.AddComponent<CleanUpSelf>().lifetime = lifetime;
        effect.AddComponent<ParticleSystem>();
        return effect;
    }

    /// <summary>
    /// Once instantiated, such a layer shows in Report's hud list under its name with (Clone)
    /// stripped.
    /// </summary>
    private static GameObject Layer(string name)
    {
        GameObject layer = Engine.Prefab(name);
        layer.AddComponent<GUITexture>();
        return layer;
    }

    /// <summary>
    /// A clip is only a name, which the stub prints when PlayClipAtPoint plays it.
    /// </summary>
    private static AudioClip Clip(string name) => new AudioClip { name = name };

    // The coupled cars from the player's engine back, each car's prev_car behind it.
    private static List<CarScript> Train(GameObject engine)
    {
        List<CarScript> train = new List<CarScript>();
        // Each prev_car is read from the last CarScript added, and the stub's bool conversion ends
        // the walk at the first one that is null or destroyed. The engine must carry a CarScript,
        // or Last() gives null and the next step throws.
        for (GameObject car = engine; car; car = train.Last().prev_car)
        {
            train.Add(car.GetComponent<CarScript>());
        }
        return train;
    }

    public static string Report(LevelScript level)
    {
        // Invariant culture keeps a dot as the decimal mark, so lines read the same under any
        // locale.
        string line = string.Format(CultureInfo.InvariantCulture, "t={0:F2}", Time.time);
        GameObject player = GameObject.Find("Player");
        // With no live object named Player, the line reports the title screen and skips every game
        // field.
        if (!player)
        {
            line += " title";
        }
        else
        {
            CarScript car = player.GetComponent<CarScript>();
            // The heading is the car's +x turned by its rotation, given in degrees from atan2(y,
            // x): a 90 degree turn about z gives (0, 1, 0), which prints as 90.
            Vector3 heading = car.rotation * new Vector3(1, 0, 0);
            GameObject[] cars = (GameObject[])level.GetCars().ToBuiltin(typeof(GameObject));
            line += string.Format(CultureInfo.InvariantCulture,
                " game player={0} heading={1:F0} speed={2:F2} heat={3:F2} damage={4:F2} destroyed={5}",
                car.position, Mathf.Atan2(heading.y, heading.x) * 180 / Mathf.PI, (car.velocity + car.drive_velocity).magnitude,
                car.heat, car.damage, car.destroyed);
            line += " train=" + string.Join("+", Train(player).Select(c => c.name));
            // A car is listed as free when it is not an engine and has no next_car.
            line += " free=" + string.Join("+", cars.Where(c => !c.GetComponent<CarScript>().is_engine && !c.GetComponent<CarScript>().next_car).Select(c => c.name));
            line += " bugs=" + level.bad_guys.length + " next_wave=" + level.spawn_how_many_bad_guys;
            // Only cars named exactly Enemy count, and destroyed ones are left out.
            line += " enemies=" + cars.Count(c => c.name == "Enemy" && !c.GetComponent<CarScript>().destroyed);
            line += " balls=" + Object.FindObjectsOfType<CannonBallScript>().Length;
            // This is the Game Camera's offset from the player, not its world position.
            line += " camera=" + (GameObject.Find("Game Camera").transform.position - player.transform.position);
        }
        line += string.Format(CultureInfo.InvariantCulture, " timescale={0:F2} music={1:F2} hud=", Time.timeScale,
            GameObject.Find("Main Camera").GetComponent<AudioSource>().volume);
        // Each live GUITexture gives its name without (Clone), then the texture name and pixel
        // inset in brackets if it has a texture, then its red and alpha, e.g. Dial[dial_two (0, 0,
        // 32, 32)](r=0.50 a=0.50).
        return line + string.Join(",", Object.FindObjectsOfType<GUITexture>().Select(l => string.Format(CultureInfo.InvariantCulture,
            "{0}{1}(r={2:F2} a={3:F2})", l.name.Replace("(Clone)", ""), l.texture ? "[" + l.texture.name + " " + l.pixelInset + "]" : "", l.color.r, l.color.a)));
    }
}
