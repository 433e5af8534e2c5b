using System;
using System.Collections.Generic;

namespace GURU.Core.ALPACAS
{
    /// <summary>
    /// A chat message as the server relays it. Content starting with '\0' is a system message
    /// whose second character is an ALPACASMetadata code.
    /// </summary>
    public class ChatMessage
    {
        public long ID;
        public long SenderID;
        public string SenderName;
        public long RecipientID;
        public DateTime Timestamp;
        public string Content;
        public bool ACKRequired;
        public bool ACKed { get; set; }
        public List<ACKRequest> ACKRequests = new List<ACKRequest>();
    }

    /// <summary>
    /// The acknowledgement a message asks of one recipient.
    /// </summary>
    public class ACKRequest
    {
        public long ID;
        public long MessageID;
        public long RecipientID;
        public string RecipientName;
        public bool ACKed;
    }

    /// <summary>
    /// A recipient's answer to an ACKRequest.
    /// </summary>
    public class ACKResponse
    {
        public long ID;
        public long RequestID;
        public long SenderID;
        public DateTime Timestamp;
    }

    public class ChatRecipient
    {
        public ChatTarget TargetType;
        public long TargetID;
    }

    public enum ChatTarget : byte
    {
        Group = 1
    }

    /// <summary>
    /// Codes of the system chat messages (Content[1]). 3, 4, 7 and 9 are fixed by the deployment
    /// layout's element types.
    /// </summary>
    public enum ALPACASMetadata : byte
    {
        NewDeploymentLayer = 1,
        NewAnnotation = 2,
        DeploySite = 3,
        DeployPod = 4,
        RemoveRadar = 5,
        RemovePod = 6,
        DeployMesonet = 7,
        RemoveMesonet = 8,
        DeployNonmesonet = 9,
        RemoveNonmesonet = 10,
        RetractAnnotation = 11,
        ClearAll = 12
    }
}
