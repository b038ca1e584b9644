<%@ Page Language="C#" AutoEventWireup="false" CodeBehind="yoda.aspx.cs" Inherits="yoda" %>
