using Abp.Application.Services.Dto;

namespace Peltafen.Compliance.Chat.Dto
{
    /// <summary>
    /// A chat message as shown.
    /// </summary>
    public class ChatMessageDto : EntityDto<long>
    {
        public long UserId { get; set; }

        public long TargetUserId { get; set; }

        public string Message { get; set; }

        public System.DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// A chat message as exported.
    /// </summary>
    public class ChatMessageExportDto
    {
        public long TargetUserId { get; set; }

        public string Message { get; set; }

        public System.DateTime CreationTime { get; set; }
    }

    /// <summary>
    /// A user as a chat partner.
    /// </summary>
    public class ChatUserDto : EntityDto<long>
    {
        public string Name { get; set; }

        public string Surname { get; set; }

        public string UserName { get; set; }
    }
}
