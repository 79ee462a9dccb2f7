{
  "_stand_in": "The update server's answer, served as a static file by any file server (python3 -m http.server).",
  "latest_version": "1.1.0",
  "download_url": "http://127.0.0.1:8080/Encoder-1.1.0.zip",
  "message": "Yeni sürüm hazır.",
  "force": false
}
