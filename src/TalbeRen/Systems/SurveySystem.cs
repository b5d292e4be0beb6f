/*
 * A game system that takes part in the initialize, per-frame update and quit callbacks and offers
 * OpenSurvey; Initialize returns an already completed task, so awaiting it finishes at once.
 */
using Cysharp.Threading.Tasks;
using ObveRa.Core;
using ObveRa.Platforms.Steam;
using ObveRa.Resource;
using UnityEngine;

namespace TalbeRen.Systems
{
    /// <summary>
    /// Player-feedback survey hook. Every member is currently a no-op.
    /// </summary>
    public class SurveySystem : IGameSystem, IUpdateableSystem, IQuittableSystem
    {
        public string SystemId => "SurveySystem";

        public SurveySystem(ResourceSystem resources, ConnectionSystem connection, SteamSystem steam)
        {
        }

        public UniTask Initialize()
        {
            return UniTask.CompletedTask;
        }

        public void OnUpdate(float deltaTime)
        {
        }

        public void OpenSurvey()
        {
        }

        public void OnApplicationQuitting()
        {
        }
    }
}
