/*
 * Declares the callbacks through which the core library reaches its host: a Print logging hook,
 * hand-over of received ALPACAS chat, acknowledgement, layout and annotation data with
 * authentication and status-label updates, and RPG link state, sent bursts and solar observations.
 */
using System.Collections.Generic;
using GURU.Core.ALPACAS;

namespace GURU.Core
{
    /// <summary>
    /// Hooks through which the core library reaches the host program.
    /// </summary>
    public interface GURUApplication
    {
        void Print(string source, string message);
        void ALPACAS_ProcessChatData(List<ChatMessage> messages, List<ACKRequest> ack_requests, List<ACKResponse> ack_responses);
        void ALPACAS_ProcessDeploymentLayout(long ID, string Name, string FileContents);
        void ALPACAS_ProcessAnnotation(long ID, byte[] Annotation);
        void ALPACAS_AuthenticationStatusChanged();
        void ALPACAS_UpdateStatusLabel(string Text);
        void RPG_UpdateStatus(bool Status);
        void RPG_BurstSent(byte Frequency, float[] Burst);
        void RPG_SolarObservation(System.DateTime Time, byte Frequency, float Azimuth, float Value);
    }
}
