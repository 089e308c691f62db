<%@ Page Inherits="FilestreamHttpService.MediaService" %>
