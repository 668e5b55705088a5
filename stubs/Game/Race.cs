// Stand-in for the game's race: the game manager and its states, racers, race cars with their
// effects and honk, hats, and the split-screen audio that plays through the sound device.
using System.Runtime.CompilerServices;
using Player;
using Sounds.SplitScreenAudio;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.Events;

namespace Game
{
    public class GameManager : MonoBehaviour
    {
        public enum GameState { Lobby, Loading, GameReady, Racing }

        public static GameManager instance;

        public GameState state;
        public UnityEvent<GameState> onStateChange = new();

        private void Awake() => instance = this;

        public void SetState(GameState newState)
        {
            state = newState;
            onStateChange.Invoke(newState);
        }
    }
}

namespace Player
{
    public class PlayerData : NetworkBehaviour
    {
        public enum PlayerType { Local, Online }

        public PlayerType type;
        public int LocalIndex { get; set; }

        // A racer owned by this machine is one of its local racers.
        public override void OnNetworkSpawn() => type = IsOwner ? PlayerType.Local : PlayerType.Online;
    }

    // The parts of a lobby car that a hat or skin attaches to.
    public class CarSkinPartsReferences : MonoBehaviour
    {
        public Transform hood, doorLeft, doorRight, doorBack, wheelFL, wheelFR, wheelBL, wheelBR;
    }

    public class CarSkin : MonoBehaviour
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(Effects.CarEffects car, int hat) => Put(car.transform, hat);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Add(CarSkinPartsReferences parts, int hat) => Put(parts.transform, hat);

        // Puts hat number N on the car and turns the car's own renderers back on.
        private void Put(Transform car, int hat)
        {
            var go = new GameObject("Hat" + hat);
            go.transform.SetParent(transform, false);
            go.AddComponent<MeshRenderer>();
            foreach (var r in car.GetComponentsInChildren<MeshRenderer>(true)) r.enabled = true;
        }
    }
}

namespace Cars
{
    public class Car : MonoBehaviour
    {
        public PlayerData player;
    }
}

namespace Sounds.SplitScreenAudio
{
    public class SplitScreenAudioSource : MonoBehaviour
    {
        public AudioClip clip;
        public float volume = 1f, pitch = 1f;

        public void SwitchClip(AudioClip newClip) => clip = newClip;
        public void SetVolume(float value) => volume = value;
        public void SetPitch(float value) => pitch = value;
    }

    public class SplitScreenAudioPlayers
    {
        // Plays a source from its start, cutting off what it played before.
        public void Play(SplitScreenAudioSource source) => Speaker.Play(source.name, source.clip, source.volume, source.pitch);
    }
}

namespace Effects
{
    public class CarEffects : MonoBehaviour
    {
        public Cars.Car car;
        public Transform body, hood, doorLeft, doorRight, doorBack, wheelFL, wheelFR, wheelBL, wheelBR;
        public AudioClip honkClip;
        public SplitScreenAudioSource honkAudioSource;
        public SplitScreenAudioPlayers splitScreenAudioPlayers = new();

        // The stock honk, a little high.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Honk()
        {
            honkAudioSource.SwitchClip(honkClip);
            honkAudioSource.SetVolume(0.8f);
            honkAudioSource.SetPitch(1.2f);
            splitScreenAudioPlayers.Play(honkAudioSource);
        }

        // Dresses the race car for its racer, which shows all its parts.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetAllContent(PlayerData playerData)
        {
            car.player = playerData;
            foreach (var r in GetComponentsInChildren<MeshRenderer>(true)) r.enabled = true;
        }
    }
}
